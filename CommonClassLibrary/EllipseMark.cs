/*
 * Draws an ellipse mark by dragging, fits it to the dragged box and shows its real width, height
 * and area in an info panel. A mouse press records a flipped start point and arms drawing. Each
 * move then rebuilds the pixel box from the start and current points and resizes the ellipse to
 * fill it. It also recomputes the micrometre values with fWidthPerPixel and writes them into the
 * labels that AddSpecialInfo registered by name. Later resizes go through UpdateMarkShape, either
 * directly or animated, and PixelInfoToRatioInfo stores the centre as a slide ratio.
 */
using System;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using MultilayerZoom.Controls;

namespace CommonClassLibrary
{
    public class EllipseMark : Mark
    {
        /// <summary>
        /// Pixel sizes of the box times fWidthPerPixel, rounded to two places by
        /// CalculateSpecialInfoValue; for example 60 px at 0.5 gives 30.
        /// </summary>
        public float fRealWidth;
        public float fRealHeight;
        public string strRealArea;

        /// <summary>
        /// ScriptIgnore keeps this property out of JavaScriptSerializer output. The setter copies a
        /// new brush onto the ellipse stroke and does nothing when the same brush is assigned
        /// again.
        /// </summary>
        [ScriptIgnore]
        public override Brush bLineColor
        {
            get
            {
                return _bLineColor;
            }
            set
            {
                if (_bLineColor == value)
                {
                    return;
                }
                _bLineColor = value;
                if (EllipseShape != null)
                {
                    EllipseShape.Stroke = value;
                }
            }
        }

        public override float fLineWidth
        {
            get
            {
                return _fLineWidth;
            }
            set
            {
                if (_fLineWidth == value)
                {
                    return;
                }
                _fLineWidth = value;
                // While bStartSaveMark is set only the stored width changes and the ellipse keeps
                // its current stroke thickness.
                if (EllipseShape != null && !bStartSaveMark)
                {
                    EllipseShape.StrokeThickness = value;
                }
            }
        }

        /// <summary>
        /// Filled by PixelInfoToRatioInfo; pPixelCenter is updated on every drag move and
        /// recomputed there before conversion.
        /// </summary>
        public Point pRatioCenter = new Point();

        private Point pPixelCenter = new Point();
        private Point pStartPoint;

        [ScriptIgnore]
        private Ellipse EllipseShape = new Ellipse();

        public EllipseMark()
        {
            strShapeName = "Ellipse";
            // The ellipse becomes a child of the mark box here, and later methods read it back
            // from child index 1 of that box.
            cMarkBox.Children.Add(EllipseShape);
            EllipseShape.HorizontalAlignment = HorizontalAlignment.Left;
            EllipseShape.VerticalAlignment = VerticalAlignment.Top;
            //OutlineBrush opacity=0 but still can detect mouse click on ellipse
            EllipseShape.Fill = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
        }

        protected override void AddSpecialInfo()
        {
            Label lWidthLabel = new Label();
            Label lHeightLabel = new Label();
            Label lAreaLabel = new Label();
            lWidthLabel.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelLabel"]);
            lHeightLabel.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelLabel"]);
            lAreaLabel.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelLabel"]);
            // A fresh name scope on the panel lets SetSpecialInfoValue find the three labels with
            // FindName, so the registered names must match those lookups.
            NameScope.SetNameScope(sInfoPannel, new NameScope());
            sInfoPannel.RegisterName("lWidth", lWidthLabel);
            sInfoPannel.RegisterName("lHeight", lHeightLabel);
            sInfoPannel.RegisterName("lArea", lAreaLabel);
            sInfoPannel.Children.Add(lWidthLabel);
            sInfoPannel.Children.Add(lHeightLabel);
            sInfoPannel.Children.Add(lAreaLabel);
        }

        protected override void SetSpecialInfoValue()
        {
            bInfoPannelBorder.Visibility = Visibility.Visible;
            // The labels are looked up in the panel held by the info border, so AddSpecialInfo
            // must have filled that panel first.
            sInfoPannel = bInfoPannelBorder.Child as StackPanel;
            Label lWidthLabel = sInfoPannel.FindName("lWidth") as Label;
            lWidthLabel.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkWidth] + "：" + fRealWidth.ToString() + "μm";
            Label lHeightLabel = sInfoPannel.FindName("lHeight") as Label;
            lHeightLabel.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkHeight] + "：" + fRealHeight.ToString() + "μm";
            Label lAreaLabel = sInfoPannel.FindName("lArea") as Label;
            lAreaLabel.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkArea] + "：" + strRealArea + "μm²";
        }

        public override void MouseDownForDrawShape(Point pScreenMouseDown)
        {
            gSlideBox = PublicMethods.FindSlideBox(cMarkBox);
            pSlideScaleTransform = PublicMethods.GetSlideBoxFlipValue(gSlideBox);
            // The start point is flipped here and each move point is flipped the same way, so both
            // share one coordinate system; moves do nothing until bStartDrawShape is set below.
            pStartPoint = PublicMethods.FlipPoint(gSlideBox, pScreenMouseDown);
            UpdateMarkInfoWhenFlip(bInfoPannelBorder, pSlideScaleTransform.X, pSlideScaleTransform.Y, 0);
            bStartDrawShape = true;
        }

        public override void MouseMoveForDrawShape(Point pScreenMouseMove, float fRealLeft = 0, float fRealTop = 0)
        {
            if (!bStartDrawShape) return;
            pScreenMouseMove = PublicMethods.FlipPoint(gSlideBox, pScreenMouseMove);
            float fStartX = (float)pStartPoint.X, fStartY = (float)pStartPoint.Y,
            fEndX = (float)pScreenMouseMove.X, fEndY = (float)pScreenMouseMove.Y;
            // The box is the rectangle between the start and current points for any drag
            // direction; for example start (100,50) and move (40,90) give left 40, top 50, width
            // 60, height 40 and centre (70,70).
            fMarkBoxPixelLeft = fStartX < fEndX ? fStartX : fEndX;
            fMarkBoxPixelTop = fStartY < fEndY ? fStartY : fEndY;
            fMarkBoxPixelRight = fStartX >= fEndX ? fStartX : fEndX;
            fMarkBoxPixelBottom = fStartY >= fEndY ? fStartY : fEndY;
            fMarkBoxPixelHeight = Math.Abs(fEndY - fStartY);
            fMarkBoxPixelWidth = Math.Abs(fEndX - fStartX);
            pPixelCenter.X = fMarkBoxPixelLeft + fMarkBoxPixelWidth / 2;
            pPixelCenter.Y = fMarkBoxPixelTop + fMarkBoxPixelHeight / 2;
            cMarkBox.Margin = new Thickness(fMarkBoxPixelLeft, fMarkBoxPixelTop, 0, 0);
            cMarkBox.Width = fMarkBoxPixelWidth;
            cMarkBox.Height = fMarkBoxPixelHeight;

            EllipseShape.Width = fMarkBoxPixelWidth;
            EllipseShape.Height = fMarkBoxPixelHeight;
            // The info panel is offset by the box width, which places it just to the right of the
            // box.
            bInfoPannelBorder.Margin = new Thickness(fMarkBoxPixelWidth, 0, 0, 0);
            // The real sizes are recalculated and shown again on every move, so the panel follows
            // the drag.
            CalculateSpecialInfoValue();
            SetSpecialInfoValue();
        }

        protected override void PixelInfoToRatioInfo(MultiScaleImage mMainMultiScaleImage)
        {
            // The centre is stored as a slide ratio rather than in pixels, so the mark can be
            // placed again at other zoom levels. It is the centre of the box being saved.
            pPixelCenter = new Point(fMarkBoxPixelLeft + fMarkBoxPixelWidth / 2, fMarkBoxPixelTop + fMarkBoxPixelHeight / 2);
            pRatioCenter = mMainMultiScaleImage.BoxPixelToSlideRatio(pPixelCenter, 1);
            base.PixelInfoToRatioInfo(mMainMultiScaleImage);
        }

        protected override void CalculateSpecialInfoValue()
        {
            fRealWidth = (float)Math.Round(fMarkBoxPixelWidth * fWidthPerPixel, 2);
            fRealHeight = (float)Math.Round(fMarkBoxPixelHeight * fWidthPerPixel, 2);
            // The area is π/4 times the rounded width times the rounded height. For example,
            // 100 μm by 40 μm gives "3141.59", and "0.00" when either side is zero.
            strRealArea = Math.Round(Math.PI / 4 * fRealWidth * fRealHeight, 2).ToString("0.00");
        }

        public override StackPanel IntoEditState(FrameworkElement mainWindow, int iCurrentSlideAngle)
        {
            // The ellipse is read back from child index 1 so the field refers to the element
            // actually in the box before the base class starts editing.
            EllipseShape = cMarkBox.Children[1] as Ellipse;
            return base.IntoEditState(mainWindow, iCurrentSlideAngle);
        }

        protected override void UpdateMarkShape(Point pNewSize, bool animate = false, float fDurationTime = 0, EasingFunctionBase easing = null)
        {
            try
            {
                EllipseShape = cMarkBox.Children[1] as Ellipse;
                // An unchanged size returns at once and leaves any running animation untouched.
                if (pNewSize.X == EllipseShape.Width && pNewSize.Y == EllipseShape.Height)
                {
                    return;
                }
                // With zero duration the animation clocks are cleared first, because an active WPF
                // animation would otherwise override the local values set next.
                if (fDurationTime == 0)
                {
                    EllipseShape.ApplyAnimationClock(Ellipse.WidthProperty, null);
                    EllipseShape.ApplyAnimationClock(Ellipse.HeightProperty, null);
                    EllipseShape.Width = pNewSize.X;
                    EllipseShape.Height = pNewSize.Y;
                }
                else
                {
                    // Compose hands off from the current animated value; each axis eases with a
                    // cubic curve over fDurationTime milliseconds.
                    EllipseShape.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(pNewSize.X, TimeSpan.FromMilliseconds(fDurationTime)) { EasingFunction = new CubicEase() }, HandoffBehavior.Compose);
                    EllipseShape.BeginAnimation(FrameworkElement.HeightProperty, new DoubleAnimation(pNewSize.Y, TimeSpan.FromMilliseconds(fDurationTime)) { EasingFunction = new CubicEase() }, HandoffBehavior.Compose);
                }
            }
            catch (Exception ex)
            {
                // Any failure while resizing is shown in a message box, and the ellipse keeps
                // whatever size it had reached.
                MessageBox.Show(ex.ToString());
            }
        }

        protected override void UpdateMarkShapeWhenEdit(Point pNewSize)
        {
            // Edits set the size directly on the ellipse read from child index 1, with no
            // animation.
            EllipseShape = cMarkBox.Children[1] as Ellipse;
            EllipseShape.Width = pNewSize.X;
            EllipseShape.Height = pNewSize.Y;
        }
    }
}
