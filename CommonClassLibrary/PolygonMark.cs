/*
 * Lets a user draw a polygon measurement mark over a slide image, then resize it and show its size
 * and area. Each mouse-down adds a vertex in flipped screen pixels, and the bounding box of all
 * vertices places the mark box. The polyline holds the vertices relative to that box's top-left
 * corner, a mouse-move drags a trailing rubber-band point, and OverDrawShape closes the ring by
 * repeating the first vertex. Width, height and shoelace area are then turned into micrometres
 * with fWidthPerPixel and written into labels. During an edit, handle drags change a pending box
 * and rescale a copy of the points; SaveTempEdit commits the change and CancelTempEdit reloads the
 * points from the serialized MarkInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using MultilayerZoom.Controls;
using QuavaRio;
using System.Web.Script.Serialization;


namespace CommonClassLibrary
{
    /// <summary>
    /// 自定义形状数据类
    /// </summary>
    public class PolygonMark : Mark
    {
        //用于编辑状态下的形状
        public float fTempPixelWidth;
        /// <summary>
        /// Together with fTempPixelWidth, this is the box size the edit copy of the points was last
        /// scaled to; IntoEditState seeds both from the current box.
        /// </summary>
        public float fTempPixelHeight;

        /// <summary>
        /// Bounding-box width and height in micrometres: pixels times fWidthPerPixel, rounded to
        /// two decimals.
        /// </summary>
        public float fRealWidth;
        public float fRealHeight;
        /// <summary>
        /// Area in square micrometres, formatted with exactly two decimals for the info label.
        /// </summary>
        public string strRealArea;
        /// <summary>
        /// Box size the stroke thickness is scaled against; set when drawing ends, scaled by
        /// SaveTempEdit and written into MarkInfo by UpdateRestoreSize.
        /// </summary>
        public Size sRestoreSize;

        /// <summary>
        /// 形状——自定义图形
        /// </summary>
        private System.Windows.Shapes.Polyline PolygonShape = new System.Windows.Shapes.Polyline();

        /// <summary>
        /// Stretches the polyline to the mark box size; UpdateMarkShape and IntoEditState fetch it
        /// again as the second child of cMarkBox.
        /// </summary>
        protected System.Windows.Controls.Viewbox vbShapeBox = new Viewbox();
        /// <summary>
        /// 构成自定义图形所有的点
        /// </summary>
        private List<Point> listPixelPoints = new List<Point>();
        /// <summary>
        /// Vertices in slide-ratio coordinates, rebuilt from listPixelPoints by
        /// PixelInfoToRatioInfo.
        /// </summary>
        public List<Point> listRatioPoints = new List<Point>();
        /// <summary>
        /// X and Y of every clicked vertex are kept in parallel lists so Min and Max give the
        /// bounding box directly.
        /// </summary>
        private List<float> arrScreenPointX = new List<float>();
        private List<float> arrScreenPointY = new List<float>();
        /// <summary>
        /// Number of committed vertices; when the polyline has exactly this many points, no
        /// rubber-band point has been added yet.
        /// </summary>
        private int iTotalCount;

        /// <summary>
        /// 图形的点
        /// </summary>
        public Point[] arrShapePoints = null;
        /// <summary>
        /// 保存用于复原本批图形的数值
        /// </summary>
        public Point[] arrRestoreShapePoints = null;
        /// <summary>
        /// 编辑中的新图形数值
        /// </summary>
        private Point[] arrNewShapePoints = null;

        /// <summary>
        /// Puts the polyline inside the Viewbox and the Viewbox inside the mark box, anchored
        /// top-left; the fill has alpha zero, so the interior shows no colour.
        /// </summary>
        public PolygonMark()
        {
            this.strShapeName = "Polygon";
            vbShapeBox.Child = PolygonShape;
            cMarkBox.Children.Add(vbShapeBox);
            PolygonShape.HorizontalAlignment = HorizontalAlignment.Left;
            PolygonShape.VerticalAlignment = VerticalAlignment.Top;
            PolygonShape.Fill = new SolidColorBrush(
                  System.Windows.Media.Color.FromArgb(
                  byte.MinValue  // The 'A' value.
                  , byte.MaxValue  // The 'R' value.
                  , byte.MaxValue  // The 'G' value.
                  , byte.MaxValue) // The 'B' value.
                  );
        }


        /// <summary>
        /// 图形颜色
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public override Brush bLineColor
        {
            get { return _bLineColor; }
            set
            {
                // Skips unchanged values; otherwise the new brush also becomes the polyline
                // stroke.
                if (_bLineColor == value) return;
                _bLineColor = value;
                if (this.PolygonShape != null)
                {
                    this.PolygonShape.Stroke = value;
                }
            }
        }

        /// <summary>
        /// 图形边框宽度
        /// </summary>
        public override float fLineWidth
        {
            get { return _fLineWidth; }
            set
            {
                // While bStartSaveMark is set, the stored width changes but the polyline's stroke
                // thickness is left as it is.
                if (_fLineWidth == value) return;
                _fLineWidth = value;
                if (this.PolygonShape != null && !bStartSaveMark)
                {
                    this.PolygonShape.StrokeThickness = value;
                }
            }
        }

        /// <summary>
        /// Adds one vertex, recomputes the bounding box over all vertices and rebuilds every
        /// relative point. For example, clicks at (10,20), (50,5) and (30,40) give left 10, top 5,
        /// width 40 and height 35, and relative points (0,15), (40,0) and (20,35).
        /// </summary>
        public override void MouseDownForDrawShape(Point pScreenMouseDown)
        {
            bStartDrawShape = true;
            // The slide box and its flip scale are looked up on each click, and the point is
            // flipped before it is stored, so later moves use the same orientation.
            gSlideBox = PublicMethods.FindSlideBox(cMarkBox);
            pSlideScaleTransform = PublicMethods.GetSlideBoxFlipValue(gSlideBox);
            pScreenMouseDown = PublicMethods.FlipPoint(gSlideBox, pScreenMouseDown);
            listPixelPoints.Add(pScreenMouseDown);
            arrScreenPointX.Add((float)pScreenMouseDown.X);
            arrScreenPointY.Add((float)pScreenMouseDown.Y);
            iTotalCount = listPixelPoints.Count;
            //矩形的水平切线
            this.fMarkBoxPixelLeft = arrScreenPointX.Min();
            //矩形的竖直切线
            this.fMarkBoxPixelTop = arrScreenPointY.Min();
            this.fMarkBoxPixelRight = arrScreenPointX.Max();
            this.fMarkBoxPixelBottom = arrScreenPointY.Max();

            this.fMarkBoxPixelWidth = arrScreenPointX.Max() - this.fMarkBoxPixelLeft;
            this.fMarkBoxPixelHeight = arrScreenPointY.Max() - this.fMarkBoxPixelTop;
            //设置图形标记盒的位置与大小
            cMarkBox.Margin = new Thickness(fMarkBoxPixelLeft, fMarkBoxPixelTop, 0, 0);
            cMarkBox.Width = fMarkBoxPixelWidth;
            cMarkBox.Height = fMarkBoxPixelHeight;

            //图形新的记录点（相对于左上角）
            arrShapePoints = null;
            // All points are rebuilt on every click, because a new vertex can move the box origin
            // and shift every relative coordinate.
            arrShapePoints = new Point[iTotalCount];
            for (int i = 0; i < iTotalCount; i++)
            {
                Point pOldPoint = listPixelPoints[i];
                float fX = (float)(pOldPoint.X - this.fMarkBoxPixelLeft);
                float fY = (float)(pOldPoint.Y - this.fMarkBoxPixelTop);
                arrShapePoints[i] = new Point(fX, fY);
            }

            PointCollection myPointCollection = new PointCollection(arrShapePoints);
            //修改图形
            PolygonShape.Points = myPointCollection;
            // Replacing the collection drops any rubber-band point, so the count is reset to the
            // committed vertices only.
            iTotalCount = PolygonShape.Points.Count;
        }

        /// <summary>
        /// 绘制图形的过程，鼠标实时点
        /// </summary>
        /// <param name="pScreenMouseMove"></param>
        /// <param name="fRealLeft"></param>
        /// <param name="fRealTop"></param>
        public override void MouseMoveForDrawShape(Point pScreenMouseMove, float fRealLeft = 0, float fRealTop = 0)
        {
            // Moves are ignored until the first mouse-down has set up the slide box and the
            // points.
            if (!bStartDrawShape) return;

            pScreenMouseMove = PublicMethods.FlipPoint(gSlideBox, pScreenMouseMove);
            // Relative to the current box origin; the result can be negative when the cursor is
            // left of or above the box, because the box covers only committed vertices.
            Point pScreenRelativeMousePosition = new Point(pScreenMouseMove.X - this.fMarkBoxPixelLeft, pScreenMouseMove.Y - this.fMarkBoxPixelTop);

            // The first move after a click appends the rubber-band point, and later moves
            // overwrite that same last point.
            if (iTotalCount == PolygonShape.Points.Count)
            {
                PolygonShape.Points.Add(pScreenRelativeMousePosition);
            }
            else
            {
                PolygonShape.Points[PolygonShape.Points.Count - 1] = pScreenRelativeMousePosition;
            }
        }

        /// <summary>
        /// Converts each pixel vertex with BoxPixelToSlideRatio at argument 1; the list is cleared
        /// first, so repeated calls do not add duplicates.
        /// </summary>
        protected override void PixelInfoToRatioInfo(MultiScaleImage mMainMultiScaleImage)
        {
            listRatioPoints.Clear();
            foreach (Point item in listPixelPoints)
            {
                Point pMaxMagPoint = mMainMultiScaleImage.BoxPixelToSlideRatio(item, 1);
                listRatioPoints.Add(pMaxMagPoint);
            }
            base.PixelInfoToRatioInfo(mMainMultiScaleImage);
        }

        /// <summary>
        /// 绘制完毕过程
        /// </summary>
        public override void OverDrawShape()
        {
            //根据记录点绘制图形
            if (iTotalCount == PolygonShape.Points.Count)
            {
                // With no rubber-band point, the first vertex is appended to close the ring;
                // otherwise the rubber-band point is replaced by the first vertex.
                PolygonShape.Points.Add(PolygonShape.Points[0]);
            }
            else
            {
                PolygonShape.Points[PolygonShape.Points.Count - 1] = PolygonShape.Points[0];
            }
            //图形的点全部记录下来(以多边形左上角为原点)
            Point[] bShapePoints = new Point[iTotalCount + 1];
            // The array grows by one and the first vertex is copied to the end, so three vertices
            // p0, p1, p2 become p0, p1, p2, p0; the restore field refers to this same array.
            bShapePoints[iTotalCount] = arrShapePoints[0];
            arrShapePoints.CopyTo(bShapePoints, 0);
            arrShapePoints = bShapePoints;
            this.arrRestoreShapePoints = bShapePoints;
            // The pixel list gets the closing vertex as well, so ratio conversion and later edits
            // see the same closed ring.
            listPixelPoints.Add(listPixelPoints[0]);
            base.OverDrawShape();

            // The Viewbox takes the final bounding size, and sRestoreSize records it as the size
            // the stroke width is scaled against.
            vbShapeBox.Width = fMarkBoxPixelWidth;
            vbShapeBox.Height = fMarkBoxPixelHeight;
            sRestoreSize = new Size(fMarkBoxPixelWidth, fMarkBoxPixelHeight);
            UpdateMarkInfoWhenFlip(bInfoPannelBorder, pSlideScaleTransform.X, pSlideScaleTransform.Y);
            // The info panel sits just right of the mark box.
            bInfoPannelBorder.Margin = new Thickness(fMarkBoxPixelWidth, 0, 0, 0);
            CalculateSpecialInfoValue();
            SetSpecialInfoValue();
        }

        /// <summary>
        /// 计算图形参数
        /// </summary>
        protected override void CalculateSpecialInfoValue()
        {
            // Both axes use fWidthPerPixel; for example, 40 px at 0.25 per pixel gives 10.00.
            this.fRealWidth = (float)Math.Round(fMarkBoxPixelWidth * fWidthPerPixel, 2);
            this.fRealHeight = (float)Math.Round(fMarkBoxPixelHeight * fWidthPerPixel, 2);
            // The pixel area is multiplied by the squared per-pixel width; 1600 px² at 0.25 gives
            // 100.00.
            float f = PolygonAreaSize(arrShapePoints);
            this.strRealArea = Math.Round(f * fWidthPerPixel * fWidthPerPixel, 2).ToString("0.00");
        }

        /// <summary>
        /// Creates the three labels and registers them by name in a new NameScope on sInfoPannel,
        /// which SetSpecialInfoValue needs in order to find them with FindName.
        /// </summary>
        protected override void AddSpecialInfo()
        {
            Label lWidth = new Label();
            Label lHeight = new Label();
            Label lArea = new Label();

            lWidth.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelLabel"]);
            lHeight.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelLabel"]);
            lArea.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelLabel"]);

            NameScope.SetNameScope(sInfoPannel, new NameScope());
            sInfoPannel.RegisterName("lWidth", lWidth);
            sInfoPannel.RegisterName("lHeight", lHeight);
            sInfoPannel.RegisterName("lArea", lArea);

            sInfoPannel.Children.Add(lWidth);
            sInfoPannel.Children.Add(lHeight);
            sInfoPannel.Children.Add(lArea);
        }

        protected override void SetSpecialInfoValue()
        {
            bInfoPannelBorder.Visibility = Visibility.Visible;
            // The panel is re-read from the border's child before the lookups; the labels must
            // already have been registered by AddSpecialInfo.
            sInfoPannel = bInfoPannelBorder.Child as StackPanel;

            Label lWidth = sInfoPannel.FindName("lWidth") as Label;
            // Each label reads as the localized caption, a full-width colon, the value and its
            // unit.
            lWidth.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkWidth] + "：" + this.fRealWidth.ToString() + "μm";

            Label lHeight = sInfoPannel.FindName("lHeight") as Label;
            lHeight.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkHeight] + "：" + this.fRealHeight.ToString() + "μm";

            Label lArea = sInfoPannel.FindName("lArea") as Label;
            lArea.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkArea] + "：" + this.strRealArea + "μm²";
        }

        /// <summary>
        /// 计算任意两维坐标直接围成的形状的面积
        /// </summary>
        private float PolygonAreaSize(Point[] arrShapePoints)
        {
            double dArea = 0;
            int iLength = arrShapePoints.Length;
            arrShapePoints.Reverse();
            for (int i = 0; i < iLength; i++)
            {
                dArea += arrShapePoints[i].X * arrShapePoints[(i + 1) % iLength].Y - arrShapePoints[(i + 1) % iLength].X * arrShapePoints[i].Y;
            }

            return (float)(Math.Abs(dArea / 2));
        }

        /// <summary>
        /// Acts only when the polyline has no points: it scales the restore points by new width
        /// over box width on both axes, rebuilds the polyline from them, then records and stores
        /// the new size.
        /// </summary>
        protected void RestoreShape(Point pNewSize)
        {
            if (PolygonShape.Points.Count == 0)
            {
                int iLength = arrShapePoints.Length;
                float fMultiple = (float)pNewSize.X / fMarkBoxPixelWidth;
                for (int i = 0; i < iLength; i++)
                {
                    arrRestoreShapePoints[i].X = arrRestoreShapePoints[i].X * fMultiple;
                    arrRestoreShapePoints[i].Y = arrRestoreShapePoints[i].Y * fMultiple;
                }
                PolygonShape.Points.Clear();
                PointCollection myPointCollection = new PointCollection(arrRestoreShapePoints);
                PolygonShape.Points = myPointCollection;
                sRestoreSize = new Size(pNewSize.X, pNewSize.Y);
                UpdateRestoreSize();
            }
        }

        /// <summary>
        /// Round-trips MarkInfo.strInfo through JSON as a PolygonMark, replacing only sRestoreSize;
        /// the mark box's DataContext must hold a MarkInfo.
        /// </summary>
        protected void UpdateRestoreSize()
        {
            JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
            MarkInfo mInfo = cMarkBox.DataContext as MarkInfo;
            PolygonMark pInfo = jsSerializer.Deserialize<PolygonMark>(mInfo.strInfo);
            pInfo.sRestoreSize = this.sRestoreSize;
            mInfo.strInfo = jsSerializer.Serialize(pInfo);
            cMarkBox.DataContext = mInfo;
        }


        protected override void UpdateMarkShape(Point pNewSize, bool animate = false, float fDurationTime = 0f, EasingFunctionBase easing = null)
        {
            // Any exception here, such as the second child not being a Viewbox, ends the update
            // silently.
            try
            {
                vbShapeBox = cMarkBox.Children[1] as Viewbox;
                PolygonShape = vbShapeBox.Child as Polyline;
                this.RestoreShape(pNewSize);
                if (fDurationTime == 0)
                {
                    // Clearing the animation clocks lets the local values set below take effect
                    // instead of leftover animated ones.
                    vbShapeBox.ApplyAnimationClock(FrameworkElement.WidthProperty, null);
                    vbShapeBox.ApplyAnimationClock(FrameworkElement.HeightProperty, null);
                    PolygonShape.ApplyAnimationClock(Polyline.StrokeThicknessProperty, null);
                    vbShapeBox.Width = pNewSize.X;
                    vbShapeBox.Height = pNewSize.Y;
                    // The thickness is inversely proportional to the new width: restore width 100,
                    // new width 200 and line width 2 give 1, which offsets the Viewbox stretching
                    // the stroke.
                    PolygonShape.StrokeThickness = (float)sRestoreSize.Width / (float)pNewSize.X * fLineWidth;
                }
                else
                {
                    // Compose hands off from any running size animation instead of snapping to the
                    // start value.
                    vbShapeBox.BeginAnimation(Viewbox.WidthProperty, new DoubleAnimation(pNewSize.X, TimeSpan.FromMilliseconds(fDurationTime)) { EasingFunction = new CubicEase() }, HandoffBehavior.Compose);
                    vbShapeBox.BeginAnimation(Viewbox.HeightProperty, new DoubleAnimation(pNewSize.Y, TimeSpan.FromMilliseconds(fDurationTime)) { EasingFunction = new CubicEase() }, HandoffBehavior.Compose);
                    // When growing, the thickness eases out over one eighth of the duration; when
                    // shrinking, it eases in over the full duration.
                    if (pNewSize.X > vbShapeBox.Width)
                    {
                        QuarticEase qE = new QuarticEase();
                        qE.EasingMode = EasingMode.EaseOut;
                        DoubleAnimation daLineWidth = new DoubleAnimation((float)sRestoreSize.Width / (float)pNewSize.X * fLineWidth, TimeSpan.FromMilliseconds(fDurationTime / 8)) { EasingFunction = qE };
                        daLineWidth.AccelerationRatio = 0.3;
                        PolygonShape.BeginAnimation(Polyline.StrokeThicknessProperty, daLineWidth, HandoffBehavior.Compose);
                    }
                    else
                    {
                        CubicEase cEase = new CubicEase();
                        cEase.EasingMode = EasingMode.EaseIn;
                        DoubleAnimation daLineWidth = new DoubleAnimation((float)sRestoreSize.Width / (float)pNewSize.X * fLineWidth, TimeSpan.FromMilliseconds(fDurationTime)) { EasingFunction = cEase };
                        PolygonShape.BeginAnimation(Polyline.StrokeThicknessProperty, daLineWidth, HandoffBehavior.Compose);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Copies the displayed points into the restore array and clones them into the working edit
        /// copy; the box size seeds the incremental scaling in UpdateMarkShapeWhenEdit.
        /// </summary>
        public override StackPanel IntoEditState(FrameworkElement mainWindow, int iCurrentSlideAngle)
        {
            StackPanel sEditToolContainer = base.IntoEditState(mainWindow, iCurrentSlideAngle);
            
            vbShapeBox = cMarkBox.Children[1] as Viewbox;
            PolygonShape = vbShapeBox.Child as Polyline;
            for (int i = 0; i < PolygonShape.Points.Count; i++)
            {
                this.arrRestoreShapePoints[i] = PolygonShape.Points[i];
            }
            // arrNewShapePoints is a copy, so the scaling during an edit leaves the restore and
            // shape points for SaveTempEdit to scale once.
            arrNewShapePoints = (Point[])arrRestoreShapePoints.Clone();
            this.fTempPixelWidth = fMarkBoxPixelWidth;
            this.fTempPixelHeight = fMarkBoxPixelHeight;
            return sEditToolContainer;
        }

        /// <summary>
        /// Puts the box back at its committed position and size, reloads the points from the
        /// serialized MarkInfo, and resets the stroke thickness and restore size to the committed
        /// values.
        /// </summary>
        public override void CancelTempEdit()
        {
            cMarkBox.SetValue(Panel.ZIndexProperty, 2);
            bInfoPannelBorder.Visibility = Visibility.Visible;
            this.RemoveEditTool();
            Point pMarkBoxNewLocation = new Point(fMarkBoxPixelLeft, fMarkBoxPixelTop);
            Point pMarkBoxNewSize = new Point(fMarkBoxPixelWidth, fMarkBoxPixelHeight);
            UpdateMarkLocation(pMarkBoxNewLocation, pMarkBoxNewSize);
            UpdateMarkInfoPannelLocation(bInfoPannelBorder, pMarkBoxNewSize);
            vbShapeBox.Width = pMarkBoxNewSize.X;
            vbShapeBox.Height = pMarkBoxNewSize.Y;
            JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
            MarkInfo mInfo = cMarkBox.DataContext as MarkInfo;
            PolygonMark pInfo = jsSerializer.Deserialize<PolygonMark>(mInfo.strInfo);
            this.arrShapePoints = pInfo.arrShapePoints;
            PolygonShape.Points.Clear();
            PolygonShape.Points = new PointCollection(arrShapePoints);
            PolygonShape.StrokeThickness = fLineWidth;
            sRestoreSize = new Size(fMarkBoxPixelWidth, fMarkBoxPixelHeight);
            UpdateRestoreSize();
        }

        /// <summary>
        /// Scales the committed points by the new size over the old size on each axis; for example,
        /// a width change from 40 to 80 doubles every X. It then rebuilds the absolute pixel list
        /// from the new box origin, before the base class commits.
        /// </summary>
        public override void SaveTempEdit()
        {
            int iArrLength = this.arrShapePoints.Length;
            float fXRatio = fMarkBoxNewPixelWidth / fMarkBoxPixelWidth;
            float fYRatio = fMarkBoxNewPixelHeight / fMarkBoxPixelHeight;
            for (int i = 0; i < iArrLength; i++)
            {
                this.arrShapePoints[i].X = this.arrShapePoints[i].X * fXRatio;
                this.arrShapePoints[i].Y = this.arrShapePoints[i].Y * fYRatio;
            }
            // From here on the restore field and the shape field refer to the same array.
            this.arrRestoreShapePoints = this.arrShapePoints;
            listPixelPoints.Clear();
            //图形新的记录点（相对于左上角）
            foreach (Point pShapePixelPoint in this.arrShapePoints)
            {
                Point pAbsolutePixelPoint = new Point();
                pAbsolutePixelPoint.X = this.fMarkBoxNewPixelLeft + pShapePixelPoint.X;
                pAbsolutePixelPoint.Y = this.fMarkBoxNewPixelTop + pShapePixelPoint.Y;
                listPixelPoints.Add(pAbsolutePixelPoint);
            }
            base.SaveTempEdit();
            // The restore size follows the same per-axis ratios, so later stroke scaling stays
            // consistent.
            this.sRestoreSize = new Size(this.sRestoreSize.Width * fXRatio, this.sRestoreSize.Height * fYRatio);
        }

        /// <summary>
        /// MouseUp and MouseLeave clear the active handle, which ends a drag. MouseMove applies
        /// only the change since the last event, because pEditStartPoint is advanced on every move.
        /// </summary>
        protected override void AddEditToolEvent(FrameworkElement mainWindow)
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
                if (!bInEditState) return;
                if (strEditToolName == null) return;

                Point pNewMousePosition = mE.GetPosition(null);
                float fMouseDiffX = (float)(pNewMousePosition.X - this.pEditStartPoint.X);
                float fMouseDiffY = (float)(pNewMousePosition.Y - this.pEditStartPoint.Y);
                pEditStartPoint = pNewMousePosition;
                // The delta is multiplied by the slide's flip scale, so a drag maps into the box's
                // own orientation.
                fMouseDiffX *= (float)(pSlideScaleTransform.X);
                fMouseDiffY *= (float)(pSlideScaleTransform.Y);
                switch (strEditToolName)
                {
                    // In each handle name, the first letter picks the left, middle or right edge
                    // and the second picks the top, middle or bottom. For left and top edges the
                    // origin moves and the size shrinks by the same amount: width 50 with a delta
                    // of 10 gives left +10 and width 40. A delta larger than the current size
                    // skips the event.
                    case "LTTool":
                        if (fMouseDiffX > fMarkBoxNewPixelWidth) return;
                        if (fMouseDiffY > fMarkBoxNewPixelHeight) return;
                        fMarkBoxNewPixelLeft += fMouseDiffX;
                        fMarkBoxNewPixelTop += fMouseDiffY;
                        fMarkBoxNewPixelWidth -= fMouseDiffX;
                        fMarkBoxNewPixelHeight -= fMouseDiffY;
                        break;
                    case "MTTool":
                        if (fMouseDiffY > fMarkBoxNewPixelHeight) return;
                        fMarkBoxNewPixelTop += fMouseDiffY;
                        fMarkBoxNewPixelHeight -= fMouseDiffY;
                        break;
                    case "RTTool":
                        if (fMouseDiffY > fMarkBoxNewPixelHeight) return;
                        fMarkBoxNewPixelTop += fMouseDiffY;
                        fMarkBoxNewPixelWidth += fMouseDiffX;
                        fMarkBoxNewPixelHeight -= fMouseDiffY;
                        break;
                    case "LMTool":
                        if (fMouseDiffX > fMarkBoxNewPixelWidth) return;
                        fMarkBoxNewPixelLeft += fMouseDiffX;
                        fMarkBoxNewPixelWidth -= fMouseDiffX;
                        break;
                    case "MMTool":
                        fMarkBoxNewPixelLeft += fMouseDiffX;
                        fMarkBoxNewPixelTop += fMouseDiffY;
                        break;
                    case "RMTool":
                        fMarkBoxNewPixelWidth += fMouseDiffX;
                        break;
                    case "LBTool":
                        if (fMouseDiffX > fMarkBoxNewPixelWidth) return;
                        fMarkBoxNewPixelLeft += fMouseDiffX;
                        fMarkBoxNewPixelWidth -= fMouseDiffX;
                        fMarkBoxNewPixelHeight += fMouseDiffY;
                        break;
                    case "MBTool":
                        fMarkBoxNewPixelHeight += fMouseDiffY;
                        break;
                    case "RBTool":
                        fMarkBoxNewPixelWidth += fMouseDiffX;
                        fMarkBoxNewPixelHeight += fMouseDiffY;
                        break;
                }
                //尺寸改变下限
                fMarkBoxNewPixelWidth = fMarkBoxNewPixelWidth < 0 ? 0 : fMarkBoxNewPixelWidth;
                fMarkBoxNewPixelHeight = fMarkBoxNewPixelHeight < 0 ? 0 : fMarkBoxNewPixelHeight;

                Point pMarkBoxNewLocation = new Point(fMarkBoxNewPixelLeft, fMarkBoxNewPixelTop);
                Point pMarkBoxNewSize = new Point(fMarkBoxNewPixelWidth, fMarkBoxNewPixelHeight);
                // The box, both side panels, the shape and the handles are all repositioned from
                // the same pending location and size.
                UpdateMarkLocation(pMarkBoxNewLocation, pMarkBoxNewSize);
                UpdateMarkInfoPannelLocation(this.bEditBtnBorder, pMarkBoxNewSize);
                UpdateMarkInfoPannelLocation(this.bInfoPannelBorder, pMarkBoxNewSize);
                UpdateMarkShapeWhenEdit(pMarkBoxNewSize);
                UpdateEditToolLocation(pMarkBoxNewSize);
            };
        }

        /// <summary>
        /// Scales the edit copy of the points step by step. From 40 to 60 the factor is 1.5 and the
        /// stored size becomes 60; a later step to 30 uses 0.5. The factors multiply on the same
        /// array, so the shape follows the box without using the committed points.
        /// </summary>
        protected override void UpdateMarkShapeWhenEdit(Point pNewSize)
        {
            vbShapeBox.ApplyAnimationClock(Viewbox.WidthProperty, null);
            vbShapeBox.ApplyAnimationClock(Viewbox.HeightProperty, null);
            vbShapeBox.Width = pNewSize.X;
            vbShapeBox.Height = pNewSize.Y;
            // A side clamped to zero keeps the points and the size they were last scaled to, so
            // the shape comes back when the side grows again.
            if (pNewSize.X == 0 || pNewSize.Y == 0)
            {
                return;
            }

            int iLength = this.arrShapePoints.Length;
            float fMultipleX = (float)pNewSize.X / fTempPixelWidth;
            float fMultipleY = (float)pNewSize.Y / fTempPixelHeight;
            fTempPixelWidth = (float)pNewSize.X;
            fTempPixelHeight = (float)pNewSize.Y;

            for (int i = 0; i < iLength; i++)
            {
                arrNewShapePoints[i].X = arrNewShapePoints[i].X * fMultipleX;
                arrNewShapePoints[i].Y = arrNewShapePoints[i].Y * fMultipleY;
            }
            PolygonShape.Points.Clear();
            PointCollection myPointCollection = new PointCollection(arrNewShapePoints);
            PolygonShape.Points = myPointCollection;
        }
    }
}
