/*
 * Defines the base for annotation marks drawn over a zoomable slide image and the static helpers
 * that show, rebuild, edit and delete them. Each mark is a Canvas whose child 0 is the info panel
 * border and child 1 the shape; an edit button border and nine resize handles are added after
 * those in edit state. The canvas's DataContext holds a QuavaRio.MarkInfo whose JSON is
 * deserialized into a fresh Mark whenever the view zooms, pans, rotates or flips, and slide-ratio
 * coordinates are converted back to box pixels. Saving converts the pixel rectangle to slide
 * ratios, serializes the object with JavaScriptSerializer and stores it through the current slide.
 * Editing drags a working pixel rectangle that SaveTempEdit commits or CancelTempEdit discards.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Web.Script.Serialization;

using MultilayerZoom.Controls;
using SliceInterface;

namespace CommonClassLibrary
{
    /// <summary>
    /// Subclasses supply the shape-specific drawing, extra info rows and shape resizing; the base
    /// keeps the pixel and ratio geometry, the JSON round trip, the info panel and the edit
    /// handles.
    /// </summary>
    public abstract class Mark
    {
        /// <summary>
        /// Each instance loads the style dictionary by pack URI, and every style in this class is
        /// looked up in it by key. ScriptIgnore keeps it out of the serialized JSON, as for every
        /// other member marked this way.
        /// </summary>
        [ScriptIgnore]
        public ResourceDictionary rdDirectory = new ResourceDictionary() { Source = new Uri("pack://application:,,,/Themes/Style.xaml") };

        //是否处于编辑状态
        protected bool bInEditState = false;

        //编辑模式下各个组件
        protected string strEditToolName = null;
        /// <summary>
        /// Both stay null in this class; the edit mouse-move handler writes the real width and
        /// height into them only when both have been set.
        /// </summary>
        protected TextBox textBoxMarkWidth = null;
        protected TextBox textBoxMarkHeight = null;
        /// <summary>
        /// Holds the cursor position at the previous mouse event while a handle is dragged, so each
        /// move applies only the distance since the last event.
        /// </summary>
        protected Point pEditStartPoint = new Point(0, 0);

        /// <summary>
        /// Recorded in SaveMarkInfo and serialized with the mark.
        /// </summary>
        public float fScreenRatioWhenAdd;
        [ScriptIgnore]
        public float fCurrentScreenRatio;
        /// <summary>
        /// Factor from box pixels to the real size shown in the width and height text boxes; for
        /// example 120 px times 0.25 gives 30.
        /// </summary>
        public float fWidthPerPixel;

        /// <summary>
        /// Found from cMarkBox in IntoEditState.
        /// </summary>
        [ScriptIgnore]
        public Grid gSlideBox;
        /// <summary>
        /// Flip value of the slide box captured on entering edit state; its X and Y, each compared
        /// with 1 and -1, pick the handle cursors and multiply the drag deltas so a flipped axis
        /// reverses the drag direction.
        /// </summary>
        protected Point pSlideScaleTransform;
        /// <summary>
        /// Flip value at save time, serialized with the mark.
        /// </summary>
        public Point pSlideFlipValueWhenAdd;

        //最外层标记框架
        [ScriptIgnore]
        public Canvas cMarkBox = new Canvas();
        /// <summary>
        /// Not part of the JSON; DeserializeMarkInfo copies it from MarkInfo.strId, and
        /// SaveMarkInfo takes it from the store's return value.
        /// </summary>
        [ScriptIgnore]
        public string strGuId;

        #region 标记位置和大小信息
        /// <summary>
        /// Committed mark rectangle in slide-box pixels. PixelInfoToRatioInfo reads all six values,
        /// so Left, Top, Right, Bottom, Width and Height must agree before a save or edit.
        /// </summary>
        public float fMarkBoxPixelLeft;
        public float fMarkBoxPixelTop;

        public float fMarkBoxPixelRight;
        public float fMarkBoxPixelBottom;

        public float fMarkBoxPixelWidth;
        public float fMarkBoxPixelHeight;

        /// <summary>
        /// Working copy of the rectangle while handles are dragged; SaveTempEdit copies it into the
        /// committed fields and CancelTempEdit ignores it.
        /// </summary>
        protected float fMarkBoxNewPixelLeft;
        protected float fMarkBoxNewPixelTop;

        protected float fMarkBoxNewPixelRight;
        protected float fMarkBoxNewPixelBottom;

        protected float fMarkBoxNewPixelWidth;
        protected float fMarkBoxNewPixelHeight;

        /// <summary>
        /// Corners of the mark in slide-ratio coordinates, which stay valid at every zoom level;
        /// UpdateAllMarks positions the canvas from pRatioLeftTop alone.
        /// </summary>
        public Point pRatioLeftTop = new Point();
        public Point pRatioRightTop = new Point();
        public Point pRatioLeftBottom = new Point();
        public Point pRatioRightBottom = new Point();
        /// <summary>
        /// A value of (0,0) means the info panel sits at the mark's right edge; UpdateAllMarks
        /// tests for exactly that value, and ResetMarkInfoPannelLocation writes it back.
        /// </summary>
        public Point pInfoPanelRatioMargin = new Point(0, 0);

        /// <summary>
        /// Mark size converted as a ratio delta, turned back into box pixels to size the canvas.
        /// </summary>
        public float fRatioWidth;
        public float fRatioHeight;
        #endregion

        #region 标记信息内容
        /// <summary>
        /// Slide rotation at save time; the canvas is rotated by the current angle minus this value
        /// and the info panel by its negative.
        /// </summary>
        public int iSlideAngleWhenAdd;
        /// <summary>
        /// Slide magnification at save time, computed in SaveMarkInfo.
        /// </summary>
        public float fSlideZoomWhenAdd;
        /// <summary>
        /// Slide-ratio position of the slide box centre at save time.
        /// </summary>
        public Point pSlideRatioCenter;
        #endregion

        /// <summary>
        /// Child 0 of cMarkBox once the constructor has run. A Mark rebuilt from JSON gets a new
        /// border of its own, so methods working on an existing canvas re-read this field from
        /// Children[0].
        /// </summary>
        protected Border bInfoPannelBorder = new Border();
        protected StackPanel sInfoPannel = new StackPanel();
        /// <summary>
        /// Created once per Mark and refilled by AddEditBtn each time edit state is entered.
        /// </summary>
        protected Border bEditBtnBorder = new Border();
        /// <summary>
        /// Cleared by OverDrawShape.
        /// </summary>
        protected bool bStartDrawShape = false;
        [ScriptIgnore]
        public bool bStartSaveMark = false;

        /// <summary>
        /// One of the five shape names that DeserializeMarkInfo and GetMarkEffectiveArea switch on;
        /// it is restored from MarkInfo.strShape rather than from JSON.
        /// </summary>
        [ScriptIgnore]
        public string strShapeName;

        /// <summary>
        /// Backing brush; only its string form reaches the JSON.
        /// </summary>
        protected Brush _bLineColor;
        /// <summary>
        /// Serialized form of the line colour. The getter returns the brush's string, such as
        /// "#FFFF0000" for a SolidColorBrush; the setter parses the string with ColorConverter and
        /// assigns through the virtual bLineColor, so a subclass override also runs when
        /// deserialization sets the colour.
        /// </summary>
        public string strLineColor
        {
            get
            {
                if (_bLineColor != null)
                {
                    return _bLineColor.ToString();
                }
                else return null;
            }
            set
            {
                // An equal string keeps the existing brush instance, so no new brush is assigned.
                if (_bLineColor != null && _bLineColor.ToString() == value)
                { }
                else bLineColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
            }
        }
        /// <summary>
        /// Virtual so subclasses can react to a colour change; ignored by the serializer, which
        /// uses strLineColor.
        /// </summary>
        [ScriptIgnore]
        public virtual Brush bLineColor
        {
            get
            {
                return _bLineColor;
            }
            set
            {
                if (_bLineColor == value)
                { }
                else _bLineColor = value;
            }
        }

        /// <summary>
        /// Stored in the JSON multiplied by the screen ratio and divided by it again in
        /// DeserializeMarkInfo.
        /// </summary>
        protected float _fLineWidth;
        /// <summary>
        /// Virtual so subclasses can react to a width change.
        /// </summary>
        public virtual float fLineWidth
        {
            get
            {
                return _fLineWidth;
            }
            set
            {
                if (_fLineWidth == value)
                { }
                else _fLineWidth = value;
            }
        }

        /// <summary>
        /// Name and description travel in the MarkInfo fields, not inside the JSON.
        /// </summary>
        [ScriptIgnore]
        public string strMarkName;
        [ScriptIgnore]
        public string strMarkDescription;

        /// <summary>
        /// JavaScriptSerializer builds marks through this parameterless constructor, so every
        /// deserialized Mark gets its own new canvas and info panel. The canvas is anchored
        /// top-left so its Margin acts as its position, and ZIndex 2 is the resting layer that
        /// IntoEditState raises to 3. The info border is added first to make it child 0, which the
        /// rest of the class indexes on. AddSpecialInfo is abstract and called here, so it runs
        /// before the subclass constructor body.
        /// </summary>
        public Mark()
        {
            bInfoPannelBorder.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelBorder"]);

            cMarkBox.HorizontalAlignment = HorizontalAlignment.Left;
            cMarkBox.VerticalAlignment = VerticalAlignment.Top;
            cMarkBox.SetValue(Canvas.ZIndexProperty, 2);
            bInfoPannelBorder.Child = sInfoPannel;
            cMarkBox.Children.Add(bInfoPannelBorder);

            AddSpecialInfo();
        }

        //标记创建过程中更新大小
        public abstract void MouseDownForDrawShape(Point pScreenMouseDown);
        /// <summary>
        /// Real left and top default to zero when a caller passes only the cursor point.
        /// </summary>
        public abstract void MouseMoveForDrawShape(Point pMouseMovePoint, float fRealLeft = 0.0f, float fRealTop = 0.0f);

        //标记具体信息处理
        protected abstract void AddSpecialInfo();
        /// <summary>
        /// Subclass hooks: CalculateSpecialInfoValue runs before an edit is serialized, and
        /// SetSpecialInfoValue runs when a mark is shown or after a successful edit.
        /// </summary>
        protected abstract void CalculateSpecialInfoValue();
        protected abstract void SetSpecialInfoValue();
        /// <summary>
        /// Redraws the subclass shape for a new box pixel size, optionally with the same animation
        /// settings as the canvas.
        /// </summary>
        protected abstract void UpdateMarkShape(Point pNewSize, bool animate = false, float fDurationTime = 0, EasingFunctionBase easing = null);

        /// <summary>
        /// Freezes every mark where it is: reading Margin during an animation gives the animated
        /// value, the clock is then removed and that value written back as the local value. Every
        /// child of gMarkBox must be a Canvas.
        /// </summary>
        public static void CloseAllMarksAnimation(Grid gSlideBox)
        {
            Grid gCurrentMarkBox = gSlideBox.FindName("gMarkBox") as Grid;
            for (int j = 0; j < gCurrentMarkBox.Children.Count; j++)
            {
                Canvas cMarkBox = gCurrentMarkBox.Children[j] as Canvas;
                Thickness tDefaultMargin = cMarkBox.Margin;
                cMarkBox.ApplyAnimationClock(FrameworkElement.MarginProperty, null);
                cMarkBox.Margin = tDefaultMargin;
            }
        }

        //标记位置更新
        public static void UpdateAllMarks(Grid gSlideBox, float fScreenRatio, bool animate = false, float fDurationTime = 0, EasingFunctionBase easing = null)
        {
            // The empty catch ends the loop on the first exception, so marks after a failing one
            // are left at their old position without any report.
            try
            {
                MultiScaleImage mMultiScaleImage = gSlideBox.FindName("mMultiScaleImage") as MultiScaleImage;
                Grid gCurrentMarkBox = gSlideBox.FindName("gMarkBox") as Grid;
                // A box without a main image is the magnifier, whose image and mark grid go by
                // different names.
                if (mMultiScaleImage == null)
                {
                    mMultiScaleImage = gSlideBox.FindName("mMagnifier") as MultiScaleImage;
                    gCurrentMarkBox = gSlideBox.FindName("gMagnifierMarkBox") as Grid;
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // The slide angle is read once and shared by every mark in the loop.
                int iSlideCurrentAngle = PublicMethods.GetElementActualAngle(mMultiScaleImage);
                // Each mark is rebuilt from the JSON in its DataContext, because the canvas stores
                // no Mark object. Removing a child inside this loop shifts the next child into
                // index i, so i is stepped back to take it next.
                for (int i = 0; i < gCurrentMarkBox.Children.Count; i++)
                {
                    Canvas cMarkBox = gCurrentMarkBox.Children[i] as Canvas;
                    QuavaRio.MarkInfo miMarkInfo = cMarkBox.DataContext as QuavaRio.MarkInfo;
                    if (miMarkInfo == null)
                    {
                        gCurrentMarkBox.Children.Remove(cMarkBox);
                        i--;
                        continue;
                    }
                    // Every rebuilt Mark is attached to the existing canvas, so its updates change
                    // what is on screen rather than its own new canvas.
                    Mark mCurrentMark = DeserializeMarkInfo(miMarkInfo, serializer, fScreenRatio);
                    mCurrentMark.cMarkBox = cMarkBox;

                    // The ratio top-left becomes the canvas margin and the ratio size becomes the
                    // canvas size in pixels; if the width converts to 250 px, the default info
                    // panel margin below is also 250 px, placing the panel at the right edge.
                    Point pNewMarkBoxMargin = mMultiScaleImage.SlideRatioToBoxPixel(mCurrentMark.pRatioLeftTop);
                    Point pNewMarkBoxSize = mMultiScaleImage.SlideDeltaRatioToBoxPixel(new Point(mCurrentMark.fRatioWidth, mCurrentMark.fRatioHeight));
                    Point pNewInfoPannelMargin = new Point();
                    if (mCurrentMark.pInfoPanelRatioMargin == new Point(0, 0))
                    {
                        pNewInfoPannelMargin.X = pNewMarkBoxSize.X;
                        pNewInfoPannelMargin.Y = 0;
                    }
                    else
                    {
                        pNewInfoPannelMargin = mMultiScaleImage.SlideDeltaRatioToBoxPixel(mCurrentMark.pInfoPanelRatioMargin);
                    }
                    // Angle, position, panel and shape are applied in that order by
                    // UpdateSingleMark.
                    mCurrentMark.UpdateSingleMark(iSlideCurrentAngle, pNewMarkBoxMargin, pNewMarkBoxSize, pNewInfoPannelMargin, animate, fDurationTime, easing);
                }

            }
            catch { }
        }

        /// <summary>
        /// Reapplies only the flip scale and rotation of each info panel; positions and sizes are
        /// left alone. Unlike UpdateAllMarks it has no magnifier fallback, and its empty catch ends
        /// the loop on the first exception.
        /// </summary>
        public static void UpdateMarksInfo(Grid gSlideBox, double dHorDirection, double dVerDirection, float fScreenRatio)
        {
            try
            {
                MultiScaleImage mMultiScaleImage = gSlideBox.FindName("mMultiScaleImage") as MultiScaleImage;
                Grid gCurrentMarkBox = gSlideBox.FindName("gMarkBox") as Grid;

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Forces a layout pass on the image before its angle is read.
                mMultiScaleImage.UpdateLayout();

                int iSlideCurrentAngle = PublicMethods.GetElementActualAngle(mMultiScaleImage);
                for (int i = 0; i < gCurrentMarkBox.Children.Count; i++)
                {
                    Canvas cMarkBox = gCurrentMarkBox.Children[i] as Canvas;
                    QuavaRio.MarkInfo miMarkInfo = cMarkBox.DataContext as QuavaRio.MarkInfo;
                    if (miMarkInfo == null)
                    {
                        gCurrentMarkBox.Children.Remove(cMarkBox);
                        i--;
                        continue;
                    }
                    Mark mCurrentMark = DeserializeMarkInfo(miMarkInfo, serializer, fScreenRatio);
                    mCurrentMark.cMarkBox = cMarkBox;

                    // The panel is taken from child 0 of the live canvas, not from the rebuilt
                    // Mark.
                    Border bInfoPannelBorder = cMarkBox.Children[0] as Border;
                    mCurrentMark.UpdateMarkInfoWhenFlip(bInfoPannelBorder, dHorDirection, dVerDirection, iSlideCurrentAngle);
                }

            }
            catch { }
        }

        //获取标记有效区域（鼠标在此区域内有效）
        public static List<Shape> GetMarkEffectiveArea(Canvas cMarkBox, string strShapeName)
        {
            // Returns the shapes that should take mouse hits, each with the owning canvas as
            // DataContext so a handler can find the mark box from the shape. An unknown shape name
            // gives an empty list.
            List<Shape> lEffectiveShape = new List<Shape>();
            switch (strShapeName)
            {
                case "Rectangle":
                case "Ellipse":
                case "Line":
                    // For these three shapes child 1 is the Shape itself.
                    Shape shapeSimple = cMarkBox.Children[1] as Shape;
                    shapeSimple.DataContext = cMarkBox;
                    lEffectiveShape.Add(shapeSimple);
                    break;

                case "Arrow":
                    // An arrow is a Viewbox whose inner Canvas holds the line at index 0 and the
                    // head at index 1; both take hits.
                    Viewbox vViewbox = cMarkBox.Children[1] as Viewbox;
                    Canvas cArrowCanvas = vViewbox.Child as Canvas;
                    Shape shapeArrowLine = cArrowCanvas.Children[0] as Shape;
                    Shape shapeArrowHead = cArrowCanvas.Children[1] as Shape;
                    shapeArrowLine.DataContext = cMarkBox;
                    shapeArrowHead.DataContext = cMarkBox;
                    lEffectiveShape.Add(shapeArrowLine);
                    lEffectiveShape.Add(shapeArrowHead);
                    break;
                case "Polygon":
                    // A polygon's Viewbox holds the Shape directly.
                    Viewbox wViewbox = cMarkBox.Children[1] as Viewbox;
                    Shape shapePolygon = wViewbox.Child as Shape;
                    shapePolygon.DataContext = cMarkBox;
                    lEffectiveShape.Add(shapePolygon);
                    break;
            }

            return lEffectiveShape;
        }

        //获取标记内容并显示标记
        public static Dictionary<Mark, StackPanel> GetMark(MultiScaleImage mSlide, Grid gMarkBox, float fScreenRatio, int iType = 1)
        {
            // With no slide loaded the result is null rather than an empty dictionary, so callers
            // must check for both.
            if (mSlide.Source == null)
            {
                return null;
            }

            // Maps each shown mark to its button row from AddNormalMarkInfo; marks loaded with
            // iType 2 are shown but not added.
            Dictionary<Mark, StackPanel> dictMarkList = new Dictionary<Mark, StackPanel>();

            //获取当前幻灯片的标记
            List<QuavaRio.MarkInfo> lMarkList = mSlide.Source.sbcCurrentSlide.GetMark();
            JavaScriptSerializer serializer = new JavaScriptSerializer();

            Mark mCurrentMark = null;
            foreach (QuavaRio.MarkInfo miMarkInfo in lMarkList)
            {
                // Each entry has its own try, so a bad entry is skipped and the rest still load.
                try
                {
                    mCurrentMark = DeserializeMarkInfo(miMarkInfo, serializer, fScreenRatio);
                    // Unknown shape names come back null and are skipped.
                    if (mCurrentMark == null)
                    {
                        continue;
                    }

                    // The mark is built and its panel filled before its canvas joins the grid.
                    StackPanel sForNormalMark = mCurrentMark.CreateMarkFromMarkInfo(miMarkInfo);

                    gMarkBox.Children.Add(mCurrentMark.cMarkBox);
                    // With iType 2 the marks are display-only: the whole canvas ignores the mouse.
                    if (iType == 2)
                    {
                        mCurrentMark.cMarkBox.IsHitTestVisible = false;
                    }
                    else
                    {
                        // The base AddNormalMarkInfo always returns a panel; the check covers
                        // overrides that may return null.
                        if (sForNormalMark != null)
                        {
                            dictMarkList.Add(mCurrentMark, sForNormalMark);
                        }
                    }
                }
                catch { }
            }

            return dictMarkList;
        }

        /// <summary>
        /// Sets the two switch labels from the canvases' visibility. The scan stops as soon as both
        /// flags are false; an empty grid leaves both true, so the all-shown branch wins. When all
        /// are visible the hide label gets SwitchBtnActive, when all are hidden the show label
        /// does, and a mix leaves both plain.
        /// </summary>
        public static void UpdateAllMarkSwitch(Grid gCurrentMarkBox, Label lAllMarkShow, Label lAllMarkHide, ResourceDictionary rdDirectory)
        {
            bool bAllMarkShow = true;
            bool bAllMarkHide = true;
            for (int i = 0; i < gCurrentMarkBox.Children.Count; i++)
            {
                Canvas cMarkBox = gCurrentMarkBox.Children[i] as Canvas;
                if (cMarkBox.Visibility == Visibility.Visible)
                {
                    bAllMarkHide = false;
                }
                else
                {
                    bAllMarkShow = false;
                }

                if (!bAllMarkHide && !bAllMarkShow)
                {
                    break;
                }
            }

            if (bAllMarkShow)
            {
                lAllMarkShow.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtn"]);
                lAllMarkHide.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtnActive"]);
            }
            else if (bAllMarkHide)
            {
                lAllMarkShow.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtnActive"]);
                lAllMarkHide.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtn"]);
            }
            else
            {
                lAllMarkShow.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtn"]);
                lAllMarkHide.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtn"]);
            }
        }
        /// <summary>
        /// Same three-way rule as UpdateAllMarkSwitch, applied to the info panel at child 0 of each
        /// canvas; note the all-shown branch sets the hide label first, with the same resulting
        /// styles.
        /// </summary>
        public static void UpdateAllMarkInfoSwitch(Grid gCurrentMarkBox, Label lAllInfoShow, Label lAllInfoHide, ResourceDictionary rdDirectory)
        {
            bool bAllInfoShow = true;
            bool bAllInfoHide = true;
            for (int i = 0; i < gCurrentMarkBox.Children.Count; i++)
            {
                Canvas cMarkBox = gCurrentMarkBox.Children[i] as Canvas;
                Border bInfoPannel = cMarkBox.Children[0] as Border;
                if (bInfoPannel.Visibility == Visibility.Visible)
                {
                    bAllInfoHide = false;
                }
                else
                {
                    bAllInfoShow = false;
                }

                if (!bAllInfoHide && !bAllInfoShow)
                {
                    break;
                }
            }

            if (bAllInfoShow)
            {
                lAllInfoHide.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtnActive"]);
                lAllInfoShow.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtn"]);
            }
            else if (bAllInfoHide)
            {
                lAllInfoShow.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtnActive"]);
                lAllInfoHide.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtn"]);
            }
            else
            {
                lAllInfoShow.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtn"]);
                lAllInfoHide.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtn"]);
            }
        }

        /// <summary>
        /// Deletes the stored mark by id first, then removes its canvas and its list entry; the
        /// store call's outcome is not checked before the UI removal.
        /// </summary>
        public static void DelateMark(string strId, Canvas cMarkBox, Border bMarkListItem, MultiScaleImage mCurrentMultiScaleImage, Grid gCurrentMarkBox, StackPanel sMarkList)
        {
            mCurrentMultiScaleImage.Source.sbcCurrentSlide.DeleteMarkInfo(strId);
            gCurrentMarkBox.Children.Remove(cMarkBox);
            sMarkList.Children.Remove(bMarkListItem);
        }

        /// <summary>
        /// iType 1 also hides the tool border. Every Border child of gAllSlideBox must wrap a Grid
        /// holding a main image; each gets dragging and wheel zoom back and an arrow cursor. Every
        /// child of cAllShape must be a Label, whose border is reset to white.
        /// </summary>
        public static void CloseMarkTool(Border bMarkToolBorder, Grid gAllSlideBox, Canvas cAllShape, int iType = 1)
        {
            if (iType == 1)
            {
                bMarkToolBorder.Visibility = Visibility.Collapsed;
            }
            foreach (FrameworkElement fe in gAllSlideBox.Children)
            {
                if (fe is Border)
                {
                    Grid gCurrentSlideBox = (fe as Border).Child as Grid;
                    MultiScaleImage mCurrentMSI = gCurrentSlideBox.FindName("mMultiScaleImage") as MultiScaleImage;
                    mCurrentMSI.bMouseDragAvailable = true;
                    mCurrentMSI.bMouseWheelAvailable = true;
                    gCurrentSlideBox.Cursor = Cursors.Arrow;
                }
            }
            foreach (Label lab in cAllShape.Children)
            {
                lab.BorderBrush = Brushes.White;
            }
        }

        /// <summary>
        /// Switches each slide box into drawing: with a loaded source the cursor becomes a pen and
        /// dragging and wheel zoom are turned off so mouse input goes to drawing; boxes without a
        /// source only get an arrow cursor.
        /// </summary>
        public static void IntoAddMarkState(Grid gAllSlideBox)
        {
            foreach (FrameworkElement fe in gAllSlideBox.Children)
            {
                if (fe is Border)
                {
                    Grid gCurrentSlideBox = (fe as Border).Child as Grid;
                    MultiScaleImage mCurrentMSI = gCurrentSlideBox.FindName("mMultiScaleImage") as MultiScaleImage;
                    if (mCurrentMSI.Source != null)
                    {
                        gCurrentSlideBox.Cursor = Cursors.Pen;
                        mCurrentMSI.bMouseDragAvailable = false;
                        mCurrentMSI.bMouseWheelAvailable = false;
                    }
                    else
                    {
                        gCurrentSlideBox.Cursor = Cursors.Arrow;
                    }
                }
            }
        }


        /// <summary>
        /// Chooses the concrete type from strShape and fills it from the JSON, which holds only
        /// members without ScriptIgnore; id, name, shape and description come from the MarkInfo
        /// fields. Unknown shapes return null.
        /// </summary>
        public static Mark DeserializeMarkInfo(QuavaRio.MarkInfo miMarkInfo, JavaScriptSerializer serializer, float fScreenRatio)
        {
            Mark mCurrentMark = null;
            switch (miMarkInfo.strShape)
            {
                case "Rectangle":
                    mCurrentMark = serializer.Deserialize<RectangleMark>(miMarkInfo.strInfo);
                    break;
                case "Ellipse":
                    mCurrentMark = serializer.Deserialize<EllipseMark>(miMarkInfo.strInfo);
                    break;
                case "Line":
                    mCurrentMark = serializer.Deserialize<LineMark>(miMarkInfo.strInfo);
                    break;
                case "Arrow":
                    mCurrentMark = serializer.Deserialize<ArrowMark>(miMarkInfo.strInfo);
                    break;
                case "Polygon":
                    mCurrentMark = serializer.Deserialize<PolygonMark>(miMarkInfo.strInfo);
                    break;

                default:
                    return null;
            }

            mCurrentMark.strGuId = miMarkInfo.strId;
            mCurrentMark.strMarkName = miMarkInfo.strName;
            mCurrentMark.strShapeName = miMarkInfo.strShape;
            mCurrentMark.strMarkDescription = miMarkInfo.strDescription;
            // Undoes the scaling applied at save: a width of 2 saved at ratio 2 is stored as 4 and
            // comes back as 2 at ratio 2, or as 4 at ratio 1.
            mCurrentMark.fLineWidth = mCurrentMark.fLineWidth / fScreenRatio;

            return mCurrentMark;
        }

        public virtual void OverDrawShape()
        {
            bStartDrawShape = false;
        }

        /// <summary>
        /// Serializes the runtime object, so subclass members are included in the JSON.
        /// </summary>
        private string ShapeInfoToString()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(this);
        }

        //保存标记信息
        public virtual StackPanel SaveMarkInfo(MultiScaleImage mMainMultiScaleImage, float fScreenRatio)
        {
            //保存标记时的幻灯片容器
            Grid gSlideBox = PublicMethods.FindSlideBox(mMainMultiScaleImage);
            //保存标记时的屏幕比
            fScreenRatioWhenAdd = fScreenRatio;
            // The width is scaled by the screen ratio only for storage; DeserializeMarkInfo
            // divides it back.
            fLineWidth = fLineWidth * fScreenRatio;

            //保存标记时的幻灯片倍数
            fSlideZoomWhenAdd = (float)(mMainMultiScaleImage.fTargetScale * mMainMultiScaleImage.Source.sbcCurrentSlide.dMaxActualZoom) * fScreenRatio;
            //保存标记时的幻灯片角度
            iSlideAngleWhenAdd = PublicMethods.GetElementActualAngle(mMainMultiScaleImage);
            //保存标记时的幻灯片翻转属性
            pSlideFlipValueWhenAdd = PublicMethods.GetSlideBoxFlipValue(gSlideBox);
            //保存标记时的幻灯片中心点的RATIO位置
            pSlideRatioCenter = mMainMultiScaleImage.BoxPixelToSlideRatio(new Point(gSlideBox.ActualWidth / 2, gSlideBox.ActualHeight / 2));

            // Ratios must be computed before serializing, because the JSON carries only ratio
            // geometry for positioning.
            PixelInfoToRatioInfo(mMainMultiScaleImage);

            string strShapeInfo = ShapeInfoToString();
            //保存标记信息
            strGuId = mMainMultiScaleImage.Source.sbcCurrentSlide.SaveMarkInfo(strMarkName, strShapeName, strMarkDescription, strShapeInfo);

            if (strGuId != "0")
            {
                MessageBox.Show(PublicMethods.listCurrentLanguage[126] + "!");
                // The new JSON becomes the canvas DataContext so later rebuilds by the static
                // methods see this mark, and AddNormalMarkInfo then adds the name, description and
                // button rows.
                SetDataContext(strShapeInfo);
                return AddNormalMarkInfo();
            }
            else
            {
                MessageBox.Show(PublicMethods.listCurrentLanguage[127] + "!");
                return null;
            }
        }

        protected virtual void PixelInfoToRatioInfo(MultiScaleImage mMainMultiScaleImage)
        {
            // Each corner is converted on its own through the image's pixel-to-ratio mapping.
            pRatioLeftTop = mMainMultiScaleImage.BoxPixelToSlideRatio(new Point(fMarkBoxPixelLeft, fMarkBoxPixelTop));
            pRatioRightTop = mMainMultiScaleImage.BoxPixelToSlideRatio(new Point(fMarkBoxPixelRight, fMarkBoxPixelTop));
            pRatioLeftBottom = mMainMultiScaleImage.BoxPixelToSlideRatio(new Point(fMarkBoxPixelLeft, fMarkBoxPixelBottom));
            pRatioRightBottom = mMainMultiScaleImage.BoxPixelToSlideRatio(new Point(fMarkBoxPixelRight, fMarkBoxPixelBottom));

            // The size is converted as a delta, independent of where the box sits.
            Size s = mMainMultiScaleImage.BoxDeltaPixelToSlideRatio(new Size(fMarkBoxPixelWidth, fMarkBoxPixelHeight));
            fRatioWidth = (float)s.Width;
            fRatioHeight = (float)s.Height;
        }

        //编辑标记信息
        public virtual void EditMarkInfo(MultiScaleImage mMainMultiScaleImage, float fScreenRatio)
        {
            // Order matters: ratios and subclass values must be current before the width is scaled
            // and the object serialized.
            PixelInfoToRatioInfo(mMainMultiScaleImage);
            CalculateSpecialInfoValue();
            fLineWidth = fLineWidth * fScreenRatio;

            string strShapeInfo = ShapeInfoToString();
            int iSucceedCode = mMainMultiScaleImage.Source.sbcCurrentSlide.ModifyMarkInfo(strGuId, strMarkName, strShapeName, strMarkDescription, strShapeInfo);

            // The store reports success as 0.
            if (iSucceedCode == 0)//修改成功
            {
                // The DataContext must hold the new JSON before ResetMarkInfoPannelLocation, which
                // reads and rewrites it with the panel margin cleared; the panel hidden by
                // IntoEditState is then shown again.
                SetDataContext(strShapeInfo);
                ResetMarkInfoPannelLocation(mMainMultiScaleImage, cMarkBox, fScreenRatio);
                UpdateNormalMarkInfo();
                SetSpecialInfoValue();
                bInfoPannelBorder.Visibility = Visibility.Visible;
                MessageBox.Show(PublicMethods.listCurrentLanguage[126] + "!");
            }
            else//修改失败
            {
                MessageBox.Show(PublicMethods.listCurrentLanguage[127] + "!");
            }
        }
        protected void UpdateNormalMarkInfo()
        {
            // Relies on AddNormalMarkInfo having put the name and description TextBlocks at
            // indexes 0 and 1.
            sInfoPannel = bInfoPannelBorder.Child as StackPanel;
            TextBlock tName = sInfoPannel.Children[0] as TextBlock;
            TextBlock tDescription = sInfoPannel.Children[1] as TextBlock;
            tName.Text = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkName] + "：" + strMarkName;
            tDescription.Text = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkDescription] + "：" + strMarkDescription;
        }

        /// <summary>
        /// The MarkInfo stored here is the snapshot the static methods deserialize on every view
        /// change.
        /// </summary>
        public void SetDataContext(string strShapeInfo)
        {
            QuavaRio.MarkInfo miCurrentMarkInfo = new QuavaRio.MarkInfo()
            {
                strId = strGuId,
                strName = strMarkName,
                strShape = strShapeName,
                strDescription = strMarkDescription,
                strInfo = strShapeInfo
            };
            cMarkBox.DataContext = miCurrentMarkInfo;
        }

        protected virtual StackPanel AddNormalMarkInfo()
        {
            // Name and description are inserted at the top of the panel, ahead of anything
            // AddSpecialInfo added, and the button row is appended at the end.
            TextBlock tbName = new TextBlock();
            TextBlock tbDescription = new TextBlock();

            tbName.Text = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkName] + "：" + strMarkName;
            tbDescription.Text = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkDescription] + "：" + strMarkDescription;

            tbName.IsEnabled = false;
            tbDescription.IsEnabled = false;

            tbName.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelTextBox"]);
            tbDescription.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelTextBox"]);

            sInfoPannel.Children.Insert(0, tbName);
            sInfoPannel.Children.Insert(1, tbDescription);

            StackPanel sMarkInfoPannelBtn = new StackPanel();
            sMarkInfoPannelBtn.Orientation = Orientation.Horizontal;

            Label lHide = new Label();
            Label lEdit = new Label();
            Label lDelete = new Label();

            lHide.Content = PublicMethods.listCurrentLanguage[128];
            lEdit.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.Edit];
            lDelete.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.Delete];

            // Each button carries its canvas as DataContext so a click handler can reach the mark.
            lHide.DataContext = cMarkBox;
            lEdit.DataContext = cMarkBox;
            lDelete.DataContext = cMarkBox;

            lHide.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelBtn"]);
            lEdit.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelBtn"]);
            lDelete.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelBtn"]);

            lHide.Margin = new Thickness(0);

            sMarkInfoPannelBtn.Children.Add(lHide);
            sMarkInfoPannelBtn.Children.Add(lEdit);
            sMarkInfoPannelBtn.Children.Add(lDelete);

            // Only ellipse and polygon marks get a fourth button, with text from language index
            // 10.
            if(strShapeName == "Ellipse" || strShapeName == "Polygon")
            {
                Label lLock = new Label();
                lLock.Content = PublicMethods.listCurrentLanguage[10];
                lLock.DataContext = cMarkBox;
                lLock.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelBtn"]);

                sMarkInfoPannelBtn.Children.Add(lLock);
            }

            sInfoPannel.Children.Add(sMarkInfoPannelBtn);
            return sMarkInfoPannelBtn;
        }

        /// <summary>
        /// Shows a stored mark: the given MarkInfo becomes the DataContext, subclass values are
        /// applied and the info panel starts collapsed.
        /// </summary>
        public virtual StackPanel CreateMarkFromMarkInfo(QuavaRio.MarkInfo miMarkInfo)
        {
            cMarkBox.DataContext = miMarkInfo;
            SetSpecialInfoValue();
            bInfoPannelBorder.Visibility = Visibility.Collapsed;

            return AddNormalMarkInfo();
        }


        //显示范围更改后应该改变标记状态
        public void UpdateSingleMark(int iSlideCurrentAngle, Point pNewMargin, Point pNewSize, Point pPanelLocation, bool animate = false, float fDurationTime = 0, EasingFunctionBase easing = null)
        {
            // A rebuilt Mark's own border is not on screen, so the live one is taken from child 0.
            bInfoPannelBorder = cMarkBox.Children[0] as Border;
            //角度修正
            int iCurrentMarkAngle = GetFrameworkElementAngle(cMarkBox);
            // The canvas angle already matches when it equals current minus saved angle; for a
            // mark saved at 90 with the slide now at 180 the canvas should be at 90, and only a
            // different value triggers UpdateMarkAngle.
            if (iCurrentMarkAngle != (iSlideCurrentAngle - iSlideAngleWhenAdd))
            {
                UpdateMarkAngle(iSlideCurrentAngle);
            }
            //标记更新
            UpdateMarkLocation(pNewMargin, pNewSize, animate, fDurationTime, easing);
            UpdateMarkInfoPannelLocation(bInfoPannelBorder, pPanelLocation, animate, fDurationTime, easing);
            UpdateMarkShape(pNewSize, animate, fDurationTime, easing);
        }

        //标记角度改变（保持标记和标记信息的摆正状态）
        protected void UpdateMarkAngle(int iSlideCurrentAngle)
        {
            // Rotating about (0,0) keeps the canvas's top-left corner, which is placed at the
            // ratio top-left, fixed.
            Point pRenderCenter = new Point(0, 0);
            cMarkBox.RenderTransformOrigin = pRenderCenter;
            cMarkBox.RenderTransform = new RotateTransform(iSlideCurrentAngle - iSlideAngleWhenAdd);

            TransformGroup tgMarkInfoPannel = null;
            // Only the first RotateTransform in the panel's group is replaced, so a ScaleTransform
            // added by UpdateMarkInfoWhenFlip survives.
            if (bInfoPannelBorder.RenderTransform is TransformGroup)
            {
                tgMarkInfoPannel = bInfoPannelBorder.RenderTransform as TransformGroup;
                foreach (Transform tf in tgMarkInfoPannel.Children)
                {
                    if (tf is RotateTransform)
                    {
                        tgMarkInfoPannel.Children.Remove(tf);
                        break;
                    }
                }
            }
            else
            {
                tgMarkInfoPannel = new TransformGroup();
            }
            // The opposite angle cancels the canvas rotation, keeping the panel text upright.
            RotateTransform rt = new RotateTransform(-iSlideCurrentAngle + iSlideAngleWhenAdd);
            tgMarkInfoPannel.Children.Add(rt);
            bInfoPannelBorder.RenderTransformOrigin = pRenderCenter;
            bInfoPannelBorder.RenderTransform = tgMarkInfoPannel;
        }
        private int GetFrameworkElementAngle(FrameworkElement feElement)
        {
            int iCurrentMarkAngle;
            // Reads the angle only when RenderTransform is itself a RotateTransform, truncated to
            // an int; a group or no transform counts as 0.
            if (feElement.RenderTransform is RotateTransform)
            {
                iCurrentMarkAngle = (int)(feElement.RenderTransform as RotateTransform).Angle;
            }
            else
            {
                iCurrentMarkAngle = 0;
            }
            return iCurrentMarkAngle;
        }

        //标记位置\尺寸改变
        protected void UpdateMarkLocation(Point pNewMargin, Point pNewSize, bool animate = false, float fDurationTime = 0, EasingFunctionBase easing = null)
        {
            // Without animation the clocks are removed first, since a running animation would
            // otherwise override the new local values.
            if (!animate)
            {
                cMarkBox.ApplyAnimationClock(FrameworkElement.MarginProperty, null);
                cMarkBox.ApplyAnimationClock(FrameworkElement.WidthProperty, null);
                cMarkBox.ApplyAnimationClock(FrameworkElement.HeightProperty, null);

                cMarkBox.Margin = new Thickness(pNewMargin.X, pNewMargin.Y, 0, 0);
                // Width and Height are written only when they changed.
                if (cMarkBox.Width != pNewSize.X || cMarkBox.Height != pNewSize.Y)
                {
                    cMarkBox.Width = pNewSize.X;
                    cMarkBox.Height = pNewSize.Y;
                }
            }
            else
            {
                Thickness tMarkMargin = new Thickness(pNewMargin.X, pNewMargin.Y, 0, 0);
                // Compose hands off from any animation already running on the margin.
                cMarkBox.BeginAnimation(FrameworkElement.MarginProperty, new ThicknessAnimation(tMarkMargin, TimeSpan.FromMilliseconds(fDurationTime)) { EasingFunction = easing }, HandoffBehavior.Compose);
                // As above, the size is animated only when it changed.
                if (cMarkBox.Width != pNewSize.X || cMarkBox.Height != pNewSize.Y)
                {
                    cMarkBox.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(pNewSize.X, TimeSpan.FromMilliseconds(fDurationTime)) { EasingFunction = easing }, HandoffBehavior.Compose);
                    cMarkBox.BeginAnimation(FrameworkElement.HeightProperty, new DoubleAnimation(pNewSize.Y, TimeSpan.FromMilliseconds(fDurationTime)) { EasingFunction = easing }, HandoffBehavior.Compose);
                }
            }
        }
        //标记信息位置改变
        protected void UpdateMarkInfoPannelLocation(Border bBorder, Point pPanelLocation, bool animate = false, float fDurationTime = 0, EasingFunctionBase easing = null)
        {
            // The same clock removal as in UpdateMarkLocation lets the plain margin take effect.
            if (!animate)
            {
                bBorder.ApplyAnimationClock(FrameworkElement.MarginProperty, null);
                bBorder.Margin = new Thickness(pPanelLocation.X, pPanelLocation.Y, 0.0, 0.0);
            }
            else
            {
                bBorder.BeginAnimation(FrameworkElement.MarginProperty, new ThicknessAnimation(new Thickness(pPanelLocation.X, pPanelLocation.Y, 0, 0), TimeSpan.FromMilliseconds(fDurationTime)) { EasingFunction = easing }, HandoffBehavior.Compose);
            }
        }

        //标记信息面板位置重置
        public static void ResetMarkInfoPannelLocation(MultiScaleImage mMainMultiScaleImage, Canvas cMarkBox, float fScreenRatio)
        {
            // Rebuilds the mark from the canvas's MarkInfo, clears the saved panel margin, stores
            // the JSON back and moves the live panel to the right edge at the mark's pixel width.
            QuavaRio.MarkInfo miMarkInfo = cMarkBox.DataContext as QuavaRio.MarkInfo;
            Border bInfoPannelBorder = cMarkBox.Children[0] as Border;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Mark mCurrentMark = DeserializeMarkInfo(miMarkInfo, serializer, fScreenRatio);
            mCurrentMark.cMarkBox = cMarkBox;

            // DeserializeMarkInfo divided the width, so it is multiplied back to keep the stored
            // value unchanged.
            mCurrentMark.fLineWidth = mCurrentMark.fLineWidth * fScreenRatio;
            mCurrentMark.pInfoPanelRatioMargin = new Point(0, 0);
            miMarkInfo.strInfo = serializer.Serialize(mCurrentMark);
            cMarkBox.DataContext = miMarkInfo;

            Point pMarkInfoMargin = mMainMultiScaleImage.SlideDeltaRatioToBoxPixel(new Point(mCurrentMark.fRatioWidth, mCurrentMark.fRatioHeight));
            bInfoPannelBorder.ApplyAnimationClock(FrameworkElement.MarginProperty, null);
            bInfoPannelBorder.Margin = new Thickness(pMarkInfoMargin.X, 0, 0, 0);
        }

        //编辑模式下更新标记形状
        protected virtual void UpdateMarkShapeWhenEdit(Point pNewSize) { }

        //编辑模式下更新编辑组建
        protected virtual void UpdateEditToolLocation(Point pNewSize)
        {
            // Starts at 3 because child 0 is the info panel, 1 the shape and 2 the edit button
            // border, so the nine handles are children 3 to 11. Left and top handles sit at -6 and
            // the others 8 pixels in; for a 100 by 60 box RBTool lands at (92,52) and MMTool at
            // (42,22).
            for (int i = 3; i < cMarkBox.Children.Count; i++)
            {
                Label lTool = cMarkBox.Children[i] as Label;
                switch (lTool.Name)
                {
                    case "LTTool":
                        lTool.Margin = new Thickness(-6, -6, 0, 0);
                        break;
                    case "MTTool":
                        lTool.Margin = new Thickness(pNewSize.X / 2 - 8, -6, 0, 0);
                        break;
                    case "RTTool":
                        lTool.Margin = new Thickness(pNewSize.X - 8, -6, 0, 0);
                        break;
                    case "LMTool":
                        lTool.Margin = new Thickness(-6, pNewSize.Y / 2 - 8, 0, 0);
                        break;
                    case "MMTool":
                        lTool.Margin = new Thickness(pNewSize.X / 2 - 8, pNewSize.Y / 2 - 8, 0, 0);
                        break;
                    case "RMTool":
                        lTool.Margin = new Thickness(pNewSize.X - 8, pNewSize.Y / 2 - 8, 0, 0);
                        break;
                    case "LBTool":
                        lTool.Margin = new Thickness(-6, pNewSize.Y - 8, 0, 0);
                        break;
                    case "MBTool":
                        lTool.Margin = new Thickness(pNewSize.X / 2 - 8, pNewSize.Y - 8, 0, 0);
                        break;
                    case "RBTool":
                        lTool.Margin = new Thickness(pNewSize.X - 8, pNewSize.Y - 8, 0, 0);
                        break;
                }
            }
        }

        //进入编辑状态
        public virtual StackPanel IntoEditState(FrameworkElement mainWindow, int iCurrentSlideAngle)
        {
            // ZIndex 3 lifts the mark above the others at 2, and its info panel is hidden while
            // editing.
            bInEditState = true;
            cMarkBox.SetValue(Canvas.ZIndexProperty, 3);
            bInfoPannelBorder = cMarkBox.Children[0] as Border;
            bInfoPannelBorder.Visibility = Visibility.Hidden;


            gSlideBox = PublicMethods.FindSlideBox(cMarkBox);
            pSlideScaleTransform = PublicMethods.GetSlideBoxFlipValue(gSlideBox);

            // The committed rectangle is read from the canvas and copied into the working
            // rectangle, with Right and Bottom computed only for the working copy.
            fMarkBoxPixelLeft = (float)cMarkBox.Margin.Left;
            fMarkBoxPixelTop = (float)cMarkBox.Margin.Top;
            fMarkBoxPixelWidth = (float)cMarkBox.Width;
            fMarkBoxPixelHeight = (float)cMarkBox.Height;

            fMarkBoxNewPixelLeft = fMarkBoxPixelLeft;
            fMarkBoxNewPixelTop = fMarkBoxPixelTop;
            fMarkBoxNewPixelWidth = fMarkBoxPixelWidth;
            fMarkBoxNewPixelHeight = fMarkBoxPixelHeight;
            fMarkBoxNewPixelRight = fMarkBoxPixelLeft + fMarkBoxPixelWidth;
            fMarkBoxNewPixelBottom = fMarkBoxPixelTop + fMarkBoxPixelHeight;

            // The button border must be added before the handles so it is child 2, the index
            // UpdateEditToolLocation and RemoveEditTool rely on.
            StackPanel sEditBtn = AddEditBtn(iCurrentSlideAngle);
            AddEditTool(mainWindow);
            AddEditToolEvent(mainWindow);
            return sEditBtn;
        }
        protected virtual StackPanel AddEditBtn(int iCurrentSlideAngle)
        {
            // The same border instance is reused on each entry into edit state and given a new
            // Save and Cancel row.
            bEditBtnBorder.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkEditBtnBorder"]);
            StackPanel sEditBtnPannel = new StackPanel();
            sEditBtnPannel.Orientation = Orientation.Horizontal;
            Label lSave = new Label();
            Label lCancel = new Label();
            lSave.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.Save];
            lCancel.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.Cancel];
            lSave.DataContext = cMarkBox;
            lCancel.DataContext = cMarkBox;

            lSave.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelBtn"]);
            lCancel.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelBtn"]);
            lSave.Margin = new Thickness(0);
            sEditBtnPannel.Children.Add(lSave);
            sEditBtnPannel.Children.Add(lCancel);
            bEditBtnBorder.Child = sEditBtnPannel;
            // A margin of minus its own width places the buttons just left of the mark.
            bEditBtnBorder.Margin = new Thickness(-bEditBtnBorder.Width, 0, 0, 0);
            // The buttons get the same flip and rotation treatment as an info panel.
            UpdateMarkInfoWhenFlip(bEditBtnBorder, pSlideScaleTransform.X, pSlideScaleTransform.Y, iCurrentSlideAngle);
            cMarkBox.Children.Add(bEditBtnBorder);
            return sEditBtnPannel;
        }
        public virtual void CancelTempEdit()
        {
            // Restores the resting layer and the info panel, removes the edit children, and puts
            // the canvas, default panel position and shape back at the committed rectangle without
            // animation.
            cMarkBox.SetValue(Canvas.ZIndexProperty, 2);
            bInfoPannelBorder.Visibility = Visibility.Visible;
            RemoveEditTool();

            Point pNewMargin = new Point(fMarkBoxPixelLeft, fMarkBoxPixelTop);
            Point pNewSize = new Point(fMarkBoxPixelWidth, fMarkBoxPixelHeight);
            UpdateMarkLocation(pNewMargin, pNewSize);
            Point pPanelMargin = new Point(pNewSize.X, 0);
            UpdateMarkInfoPannelLocation(bInfoPannelBorder, pPanelMargin);
            UpdateMarkShape(pNewSize);
        }
        public virtual void SaveTempEdit()
        {
            // Commits the dragged rectangle only; EditMarkInfo reads these committed fields, so
            // this must run first for a drag to be saved.
            cMarkBox.SetValue(Canvas.ZIndexProperty, 2);

            fMarkBoxPixelLeft = fMarkBoxNewPixelLeft;
            fMarkBoxPixelTop = fMarkBoxNewPixelTop;
            fMarkBoxPixelRight = fMarkBoxNewPixelRight;
            fMarkBoxPixelBottom = fMarkBoxNewPixelBottom;
            fMarkBoxPixelWidth = fMarkBoxNewPixelWidth;
            fMarkBoxPixelHeight = fMarkBoxNewPixelHeight;
        }
        public virtual void RemoveEditTool()
        {
            // Keeps child 0 and child 1, removing the edit buttons and handles.
            if (cMarkBox.Children.Count > 2)
            {
                cMarkBox.Children.RemoveRange(2, cMarkBox.Children.Count - 2);
            }
        }
        protected virtual void AddEditTool(FrameworkElement mainWindow)
        {
            // The nine handles are created as left, middle and right across the top, middle and
            // bottom rows; their names drive both placement and the drag rules.
            for (int i = 0; i < 9; i++)
            {
                Label lTool = new Label();

                lTool.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkEditTool"]);
                cMarkBox.Children.Add(lTool);

                // The press is marked handled so it does not reach the elements underneath, and it
                // records which handle is dragged and where the drag starts.
                lTool.MouseLeftButtonDown += (oSender, mE) =>
                {
                    mE.Handled = true;
                    Label l = oSender as Label;
                    strEditToolName = l.Name;
                    pEditStartPoint = mE.GetPosition(mainWindow);
                };
                lTool.MouseUp += (oSender, mE) =>
                {
                    strEditToolName = null;
                };

                // With exactly one axis flipped the screen is mirrored, so the diagonal cursors
                // are swapped; both flip cases use the same swapped layout, while no flip or both
                // axes flipped use the normal layout.
                if (pSlideScaleTransform.X == -1 && pSlideScaleTransform.Y == 1)
                {
                    switch (i)
                    {
                        case 0:
                            lTool.Cursor = Cursors.SizeNESW;
                            lTool.Name = "LTTool";
                            break;
                        case 1:
                            lTool.Cursor = Cursors.SizeNS;
                            lTool.Name = "MTTool";
                            break;
                        case 2:
                            lTool.Cursor = Cursors.SizeNWSE;
                            lTool.Name = "RTTool";
                            break;
                        case 3:
                            lTool.Cursor = Cursors.SizeWE;
                            lTool.Name = "LMTool";
                            break;
                        case 4:
                            lTool.Cursor = Cursors.SizeAll;
                            lTool.Name = "MMTool";
                            break;
                        case 5:
                            lTool.Cursor = Cursors.SizeWE;
                            lTool.Name = "RMTool";
                            break;
                        case 6:
                            lTool.Cursor = Cursors.SizeNWSE;
                            lTool.Name = "LBTool";
                            break;
                        case 7:
                            lTool.Cursor = Cursors.SizeNS;
                            lTool.Name = "MBTool";
                            break;
                        case 8:
                            lTool.Cursor = Cursors.SizeNESW;
                            lTool.Name = "RBTool";
                            break;
                    }
                }
                else if (pSlideScaleTransform.X == 1 && pSlideScaleTransform.Y == -1)
                {
                    switch (i)
                    {
                        case 0:
                            lTool.Cursor = Cursors.SizeNESW;
                            lTool.Name = "LTTool";
                            break;
                        case 1:
                            lTool.Cursor = Cursors.SizeNS;
                            lTool.Name = "MTTool";
                            break;
                        case 2:
                            lTool.Cursor = Cursors.SizeNWSE;
                            lTool.Name = "RTTool";
                            break;
                        case 3:
                            lTool.Cursor = Cursors.SizeWE;
                            lTool.Name = "LMTool";
                            break;
                        case 4:
                            lTool.Cursor = Cursors.SizeAll;
                            lTool.Name = "MMTool";
                            break;
                        case 5:
                            lTool.Cursor = Cursors.SizeWE;
                            lTool.Name = "RMTool";
                            break;
                        case 6:
                            lTool.Cursor = Cursors.SizeNWSE;
                            lTool.Name = "LBTool";
                            break;
                        case 7:
                            lTool.Cursor = Cursors.SizeNS;
                            lTool.Name = "MBTool";
                            break;
                        case 8:
                            lTool.Cursor = Cursors.SizeNESW;
                            lTool.Name = "RBTool";
                            break;
                    }
                }
                else
                {
                    switch (i)
                    {
                        case 0:
                            lTool.Cursor = Cursors.SizeNWSE;
                            lTool.Name = "LTTool";
                            break;
                        case 1:
                            lTool.Cursor = Cursors.SizeNS;
                            lTool.Name = "MTTool";
                            break;
                        case 2:
                            lTool.Cursor = Cursors.SizeNESW;
                            lTool.Name = "RTTool";
                            break;
                        case 3:
                            lTool.Cursor = Cursors.SizeWE;
                            lTool.Name = "LMTool";
                            break;
                        case 4:
                            lTool.Cursor = Cursors.SizeAll;
                            lTool.Name = "MMTool";
                            break;
                        case 5:
                            lTool.Cursor = Cursors.SizeWE;
                            lTool.Name = "RMTool";
                            break;
                        case 6:
                            lTool.Cursor = Cursors.SizeNESW;
                            lTool.Name = "LBTool";
                            break;
                        case 7:
                            lTool.Cursor = Cursors.SizeNS;
                            lTool.Name = "MBTool";
                            break;
                        case 8:
                            lTool.Cursor = Cursors.SizeNWSE;
                            lTool.Name = "RBTool";
                            break;
                    }
                }
            }
            // Places the handles around the committed size.
            UpdateEditToolLocation(new Point(fMarkBoxPixelWidth, fMarkBoxPixelHeight));
        }
        /// <summary>
        /// The handlers are attached to the main window, so releasing or leaving anywhere ends a
        /// drag, not only over the handle.
        /// </summary>
        protected virtual void AddEditToolEvent(FrameworkElement mainWindow)
        {
            mainWindow.MouseUp += (oSender, mE) =>
            {
                strEditToolName = null;
            };
            mainWindow.MouseLeave += (oSender, mE) =>
            {
                strEditToolName = null;
            };
            mainWindow.MouseMove += (oSender, mE) =>
            {
                // Moves count only in edit state while a handle is held.
                if (!bInEditState || strEditToolName == null)
                { }
                else
                {
                    // The start point is updated before any check, so a move rejected below is
                    // dropped rather than carried into the next event.
                    Point pCursorNewPoint = mE.GetPosition(null);
                    float dMoveX = (float)(pCursorNewPoint.X - pEditStartPoint.X);
                    float dMoveY = (float)(pCursorNewPoint.Y - pEditStartPoint.Y);
                    pEditStartPoint = pCursorNewPoint;

                    // A flipped axis has scale -1, which reverses that axis of the drag.
                    dMoveX *= (float)pSlideScaleTransform.X;
                    dMoveY *= (float)pSlideScaleTransform.Y;

                    switch (strEditToolName)
                    {
                        // For left or top edges the box moves and shrinks by the same delta; with
                        // width 100, a move of 30 gives left +30 and width 70. A move larger than
                        // the remaining width or height is ignored.
                        case "LTTool":
                            if (dMoveX > fMarkBoxNewPixelWidth)
                            {
                                return;
                            }
                            if (dMoveY > fMarkBoxNewPixelHeight)
                            {
                                return;
                            }
                            fMarkBoxNewPixelLeft += dMoveX;
                            fMarkBoxNewPixelTop += dMoveY;
                            fMarkBoxNewPixelWidth -= dMoveX;
                            fMarkBoxNewPixelHeight -= dMoveY;
                            break;
                        case "MTTool":
                            if (dMoveY > fMarkBoxNewPixelHeight)
                            {
                                return;
                            }
                            fMarkBoxNewPixelTop += dMoveY;
                            fMarkBoxNewPixelHeight -= dMoveY;
                            break;
                        case "RTTool":
                            if (dMoveY > fMarkBoxNewPixelHeight)
                            {
                                return;
                            }
                            fMarkBoxNewPixelTop += dMoveY;
                            fMarkBoxNewPixelWidth += dMoveX;
                            fMarkBoxNewPixelHeight -= dMoveY;
                            break;
                        case "LMTool":
                            if (dMoveX > fMarkBoxNewPixelWidth)
                            {
                                return;
                            }
                            fMarkBoxNewPixelLeft += dMoveX;
                            fMarkBoxNewPixelWidth -= dMoveX;
                            break;
                        // The middle handle moves the box without resizing it.
                        case "MMTool":
                            fMarkBoxNewPixelLeft += dMoveX;
                            fMarkBoxNewPixelTop += dMoveY;
                            break;
                        // Right and bottom handles have no guard; the clamps below stop the size
                        // going negative.
                        case "RMTool":
                            fMarkBoxNewPixelWidth += dMoveX;
                            break;
                        case "LBTool":
                            if (dMoveX > fMarkBoxNewPixelWidth)
                            {
                                return;
                            }
                            fMarkBoxNewPixelLeft += dMoveX;
                            fMarkBoxNewPixelWidth -= dMoveX;
                            fMarkBoxNewPixelHeight += dMoveY;
                            break;
                        case "MBTool":
                            fMarkBoxNewPixelHeight += dMoveY;
                            break;
                        case "RBTool":
                            fMarkBoxNewPixelWidth += dMoveX;
                            fMarkBoxNewPixelHeight += dMoveY;
                            break;
                    }

                    // Size is clamped to zero and Right and Bottom are derived from it, keeping
                    // the six working values consistent.
                    fMarkBoxNewPixelWidth = fMarkBoxNewPixelWidth < 0 ? 0 : fMarkBoxNewPixelWidth;
                    fMarkBoxNewPixelHeight = fMarkBoxNewPixelHeight < 0 ? 0 : fMarkBoxNewPixelHeight;
                    fMarkBoxNewPixelRight = fMarkBoxNewPixelLeft + fMarkBoxNewPixelWidth;
                    fMarkBoxNewPixelBottom = fMarkBoxNewPixelTop + fMarkBoxNewPixelHeight;

                    Point pNewMargin = new Point(fMarkBoxNewPixelLeft, fMarkBoxNewPixelTop);
                    Point pNewSize = new Point(fMarkBoxNewPixelWidth, fMarkBoxNewPixelHeight);
                    UpdateMarkLocation(pNewMargin, pNewSize);
                    // The button border is re-placed from its actual width on each move.
                    bEditBtnBorder.ApplyAnimationClock(FrameworkElement.MarginProperty, null);
                    bEditBtnBorder.Margin = new Thickness(-bEditBtnBorder.ActualWidth, 0, 0, 0);
                    Point pPanelMargin = new Point(pNewSize.X, 0);
                    UpdateMarkInfoPannelLocation(bInfoPannelBorder, pPanelMargin);

                    // Real size is rounded to two decimals; 123.456 px at a factor of 0.1 shows
                    // 12.35.
                    float fRealWidthN = (float)Math.Round((fMarkBoxNewPixelWidth * fWidthPerPixel), 2);
                    float fRealHeightN = (float)Math.Round((fMarkBoxNewPixelHeight * fWidthPerPixel), 2);

                    if (textBoxMarkWidth != null && textBoxMarkHeight != null)
                    {
                        textBoxMarkWidth.Text = fRealWidthN.ToString();
                        textBoxMarkHeight.Text = fRealHeightN.ToString();
                    }

                    // Subclass shape redraw comes before the handles are placed at the new size.
                    UpdateMarkShapeWhenEdit(pNewSize);
                    UpdateEditToolLocation(pNewSize);
                }
            };
        }

        //信息面板随旋转更新
        public void UpdateMarkInfoWhenFlip(FrameworkElement fePannel, double dHorDirection, double dVerDirection, int iSlideCurrentAngle = 0)
        {
            // Only the first ScaleTransform and the first RotateTransform in an existing group are
            // removed; other transforms are kept.
            TransformGroup tgForMarkInfo = null;
            if (fePannel.RenderTransform is TransformGroup)
            {
                tgForMarkInfo = fePannel.RenderTransform as TransformGroup;
                foreach (Transform tf in tgForMarkInfo.Children)
                {
                    if (tf is ScaleTransform)
                    {
                        tgForMarkInfo.Children.Remove(tf);
                        break;
                    }
                }
                foreach (Transform tf in tgForMarkInfo.Children)
                {
                    if (tf is RotateTransform)
                    {
                        tgForMarkInfo.Children.Remove(tf);
                        break;
                    }
                }

            }
            else
            {
                tgForMarkInfo = new TransformGroup();
            }
            ScaleTransform st = new ScaleTransform();
            st.CenterX = 0;
            st.CenterY = 0;
            st.ScaleX = dHorDirection;
            st.ScaleY = dVerDirection;
            int iSlideAngle = iSlideAngleWhenAdd;
            // A product of -1 means exactly one axis is flipped, which mirrors the saved angle: 90
            // becomes 270, and 0 becomes 360 and then 0 after the modulo.
            if (dHorDirection * dVerDirection == -1)
            {
                iSlideAngle = 360 - iSlideAngleWhenAdd;
                iSlideAngle %= 360;
            }
            // The rotation is the saved, possibly mirrored, angle minus the current one; with no
            // flip, a mark saved at 90 on a slide now at 180 gets -90.
            RotateTransform rt = new RotateTransform(-iSlideCurrentAngle + iSlideAngle);

            // The rotation is added before the scale, so the group applies rotation first and then
            // the flip scale about the origin.
            tgForMarkInfo.Children.Add(rt);
            tgForMarkInfo.Children.Add(st);
            fePannel.RenderTransformOrigin = new Point(0, 0);
            fePannel.RenderTransform = tgForMarkInfo;
        }
    }
}
