/*
 * Draws and edits an arrow annotation on a zoomable image that may be flipped. A Line and a
 * triangular Polygon head sit in a Canvas, and a Viewbox stretches that Canvas to the mark box in
 * cMarkBox. Mouse down records a flipped start point, and each mouse move lays out the bounding
 * box and line ends with the head at the pointer; OverDrawShape then stores those ends, whose
 * direction later rebuilds the shape. On zoom the Viewbox is resized while the Canvas stays at
 * sRestoreSize, so stroke thickness and head size are divided by the scale to look constant. Edits
 * work on the fNew* copies until SaveTempEdit commits them or CancelTempEdit redraws from the
 * committed values, and sRestoreSize is written back into the JSON held by the mark's MarkInfo.
 */
using CommonClassLibrary;
using MultilayerZoom.Controls;
using System;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using QuavaRio;
using Line = System.Windows.Shapes.Line;

namespace CommonClassLibrary
{
    public class ArrowMark : Mark
    {
        // 相对于原图像的左上角控件像素长度
        [ScriptIgnore]
        public float fControlPixelLeft = 0;
        /// <summary>
        /// Control-pixel position of the box's top-left corner, filled by EditMarkInfo; both fields
        /// carry ScriptIgnore, so JavaScriptSerializer leaves them out of the stored JSON.
        /// </summary>
        [ScriptIgnore]
        public float fControlPixelTop = 0;

        // 真实长度 micrometer
        public float fRealLeft = 0;
        /// <summary>
        /// Position of the arrow tip, passed in while drawing and recomputed by EditMarkInfo from
        /// the tip's slide pixel; both are serialized and shown in the info panel.
        /// </summary>
        public float fRealTop = 0;

        // 鼠标起始点
        Point pStartPoint;

        // 线段长度
        public float fLineX1 = 0, fLineY1 = 0;
        /// <summary>
        /// Committed line ends in box-local pixels. Their ordering picks which box corner each end
        /// goes to when the shape is rebuilt, and X2/Y2 locate the tip in EditMarkInfo.
        /// </summary>
        public float fLineX2 = 0, fLineY2 = 0;

        // 移动时修改后的长度
        float fNewLineX1 = 0, fNewLineY1 = 0;
        /// <summary>
        /// Working ends during an edit drag; SaveTempEdit copies them into the committed fields,
        /// while CancelTempEdit ignores them.
        /// </summary>
        float fNewLineX2 = 0, fNewLineY2 = 0;

        // 为还原时纠正基准
        public Size sRestoreSize = new Size();

        // 绘图对象
        Line LineShape = new Line();
        Canvas cShapeBox = new Canvas();
        protected Viewbox vbShapeBox = new Viewbox();
        Polygon pArrow = new Polygon();

        /// <summary>
        /// Builds cMarkBox → Viewbox → Canvas → {Line, Polygon}. Later methods fetch these back by
        /// child index: the Viewbox at index 1 of cMarkBox, the Line at 0 and the head at 1 of the
        /// Canvas. This order must hold.
        /// </summary>
        public ArrowMark()
        {
            strShapeName = "Arrow";

            cMarkBox.Children.Add(vbShapeBox);

            cShapeBox.Children.Add(LineShape);
            cShapeBox.Children.Add(pArrow);

            vbShapeBox.Child = cShapeBox;

            LineShape.HorizontalAlignment = HorizontalAlignment.Left;
            LineShape.VerticalAlignment = VerticalAlignment.Top;
        }

        public override float fLineWidth
        {
            get => _fLineWidth;
            set
            {
                if (_fLineWidth == value)
                    return;

                _fLineWidth = value;

                // Equal values return early; while bStartSaveMark is true, only the stored width
                // changes and the shapes keep their current thickness.
                if (LineShape != null && bStartSaveMark != true)
                {
                    LineShape.StrokeThickness = value;
                    pArrow.StrokeThickness = value;
                }
            }
        }

        [ScriptIgnore]
        public override Brush bLineColor
        {
            get => _bLineColor;
            set
            {
                if (_bLineColor == value)
                    return;

                _bLineColor = value;

                if (LineShape != null)
                {
                    LineShape.Stroke = value;
                    // The head gets the colour as both stroke and fill, so it draws as a solid
                    // triangle.
                    pArrow.Stroke = value;
                    pArrow.Fill = value;
                }
            }
        }

        // 初始化绘制图形的第一个点
        public override void MouseDownForDrawShape(Point pScreenMouseDown)
        {
            // 获取父级SlideBox
            gSlideBox = PublicMethods.FindSlideBox(cMarkBox);

            // 获取当前镜像旋转比例
            pSlideScaleTransform = PublicMethods.GetSlideBoxFlipValue(gSlideBox);

            // 翻转显示的标注起点
            pStartPoint = PublicMethods.FlipPoint(gSlideBox, pScreenMouseDown);

            // 更新标注信息翻转，信息图保持正方向不变
            UpdateMarkInfoWhenFlip(bInfoPannelBorder, pSlideScaleTransform.X, pSlideScaleTransform.Y, 0);

            // 开始画流程
            bStartDrawShape = true;
        }

        // 实时绘制图形
        public override void MouseMoveForDrawShape(Point pScreenMouseMove, float fRealLeft = 0, float fRealTop = 0)
        {
            // Moves before a mouse down are ignored, since pStartPoint and gSlideBox are only set
            // there.
            if (!bStartDrawShape)
                return;

            // 翻转现实的标注结尾点
            pScreenMouseMove = PublicMethods.FlipPoint(gSlideBox, pScreenMouseMove);

            // 获取画图盒子的位置尺寸信息
            float fEndX = (float)pStartPoint.X;
            float fEndY = (float)pStartPoint.Y;
            float fMouseMoveEndX = (float)pScreenMouseMove.X;
            float fMouseMoveEndY = (float)pScreenMouseMove.Y;

            // The box is the bounding rectangle of start and pointer. Example: start (100,50) and
            // pointer (40,80) give left 40, top 50, width 60, height 30.
            fMarkBoxPixelWidth = Math.Abs(fMouseMoveEndX - fEndX);
            fMarkBoxPixelHeight = Math.Abs(fMouseMoveEndY - fEndY);

            fMarkBoxPixelLeft = fEndX < fMouseMoveEndX ? fEndX : fMouseMoveEndX;
            fMarkBoxPixelTop = fEndY < fMouseMoveEndY ? fEndY : fMouseMoveEndY;

            // 设置标注的限定盒子参数
            cMarkBox.Margin = new Thickness(fMarkBoxPixelLeft, fMarkBoxPixelTop, 0, 0);
            cMarkBox.Width = fMarkBoxPixelWidth;
            cMarkBox.Height = fMarkBoxPixelHeight;

            // 添加图形
            cShapeBox.Width = fMarkBoxPixelWidth;
            cShapeBox.Height = fMarkBoxPixelHeight;

            // Each end sits on the box edge nearest its own point, so the line runs from start to
            // pointer and the head lands on the pointer. With the example above: X1 60, Y1 0, X2
            // 0, Y2 30.
            LineShape.X1 = fMouseMoveEndX >= fEndX ? 0 : fEndX - fMouseMoveEndX;
            LineShape.Y1 = fMouseMoveEndY >= fEndY ? 0 : fEndY - fMouseMoveEndY;
            LineShape.X2 = fMouseMoveEndX >= fEndX ? fMouseMoveEndX - fEndX : 0;
            LineShape.Y2 = fMouseMoveEndY >= fEndY ? fMouseMoveEndY - fEndY : 0;

            // Canvas and box have the same size here, so the restore size matches a Viewbox scale
            // of 1.
            sRestoreSize = new Size(fMarkBoxPixelWidth, fMarkBoxPixelHeight);

            // The info panel is pushed to the box's right edge.
            bInfoPannelBorder.Margin = new Thickness(fMarkBoxPixelWidth, 0, 0, 0);

            // 设置信息提示面板参数
            this.fRealLeft = fRealLeft;
            // The parameters shadow the fields of the same names, hence this.; the values come
            // straight from the caller and default to 0.
            this.fRealTop = fRealTop;

            // Head size 10 is used as is because the Canvas is not scaled while drawing.
            UpdateArrow(LineShape.X1, LineShape.Y1, LineShape.X2, LineShape.Y2, 10);
            SetSpecialInfoValue();
        }

        // 显示信息框中加入附加信息
        protected override void AddSpecialInfo()
        {
            // 创建
            var lLeftInfo = new Label();
            var lTopInfo = new Label();

            // 设置样式
            lLeftInfo.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelLabel"]);
            lTopInfo.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelLabel"]);

            // 设置信息提示框命名域
            NameScope.SetNameScope(sInfoPannel, new NameScope());
            // A fresh NameScope on the panel lets SetSpecialInfoValue find the two labels by these
            // names with FindName.
            sInfoPannel.RegisterName("lLeft", lLeftInfo);
            sInfoPannel.RegisterName("lTop", lTopInfo);

            // 放入信息提示框
            sInfoPannel.Children.Add(lLeftInfo);
            sInfoPannel.Children.Add(lTopInfo);
        }

        // 显示信息框中加入附加信息,并赋值
        protected override void SetSpecialInfoValue()
        {
            // 显示标注信息
            bInfoPannelBorder.Visibility = Visibility.Visible;

            // Relies on AddSpecialInfo having registered both labels. Each text is entry 120 or
            // 121 of the current language list, then the value in μm.
            Label lLeft = sInfoPannel.FindName("lLeft") as Label;
            lLeft.Content = PublicMethods.listCurrentLanguage[120] + "：" + fRealLeft.ToString() + "μm";
            Label lTop = sInfoPannel.FindName("lTop") as Label;
            lTop.Content = PublicMethods.listCurrentLanguage[121] + "：" + fRealTop.ToString() + "μm";
        }

        // 计算信息提示面板中附加信息的文字
        protected override void CalculateSpecialInfoValue()
        {

        }

        // 更新箭头
        void UpdateArrow(double LineX1, double LineY1, double LineX2, double LineY2, float fSize)
        {
            // With dx = X2−X1 and dy = Y2−Y1 over their length, (dx−dy, dx+dy) and (dx+dy, dy−dx)
            // are the direction turned by ±45° and stretched by √2. The two base points therefore
            // lie fSize·√2 back from the tip, with a right-angled apex. Example: dx 30, dy 40,
            // fSize 10 give p2 = tip+(2,−14) and p3 = tip+(−14,−2).
            Point p1 = new Point(), p2 = new Point(), p3 = new Point();
            p1.X = LineX2;
            p1.Y = LineY2;
            p2.X = LineX2 - (LineX2 - LineX1 - (LineY2 - LineY1)) / Math.Sqrt(Math.Pow(LineX2 - LineX1, 2) + Math.Pow(LineY2 - LineY1, 2)) * fSize;
            p2.Y = LineY2 - (LineX2 - LineX1 + (LineY2 - LineY1)) / Math.Sqrt(Math.Pow(LineX2 - LineX1, 2) + Math.Pow(LineY2 - LineY1, 2)) * fSize;
            p3.X = LineX2 - (LineX2 - LineX1 + (LineY2 - LineY1)) / Math.Sqrt(Math.Pow(LineX2 - LineX1, 2) + Math.Pow(LineY2 - LineY1, 2)) * fSize;
            p3.Y = LineY2 + (LineX2 - LineX1 - (LineY2 - LineY1)) / Math.Sqrt(Math.Pow(LineX2 - LineX1, 2) + Math.Pow(LineY2 - LineY1, 2)) * fSize;
            // Points are replaced, not appended, so each call redraws the head from scratch.
            pArrow.Points.Clear();
            pArrow.Points.Add(p1);
            pArrow.Points.Add(p2);
            pArrow.Points.Add(p3);
        }

        // 结束绘画流程
        public override void OverDrawShape()
        {
            // 保存原始数据
            fLineX1 = (float)LineShape.X1;
            fLineY1 = (float)LineShape.Y1;
            fLineX2 = (float)LineShape.X2;
            fLineY2 = (float)LineShape.Y2;

            base.OverDrawShape();

            // The Viewbox takes the box size, so right after drawing it shows the Canvas at scale
            // 1.
            vbShapeBox.Width = fMarkBoxPixelWidth;
            vbShapeBox.Height = fMarkBoxPixelHeight;
        }

        // 还原标注状态
        protected void RestoreShape(Point pNewSize)
        {
            // Fetches the parts back from the visual tree by position instead of using the fields.
            vbShapeBox = cMarkBox.Children[1] as Viewbox;
            cShapeBox = vbShapeBox.Child as Canvas;
            LineShape = cShapeBox.Children[0] as Line;
            pArrow = cShapeBox.Children[1] as Polygon;
            // Only an all-zero line, the default of a fresh Line, is rebuilt; a line that already
            // has coordinates is left as is.
            if (!(LineShape.X1 == 0 && LineShape.Y1 == 0 && LineShape.X2 == 0 && LineShape.Y2 == 0))
                return;

            cShapeBox.Width = pNewSize.X;
            cShapeBox.Height = pNewSize.Y;

            // Each end goes to the corner matching the saved direction. Example: saved X1 60 > X2
            // 0 with a new width of 120 gives X1 120 and X2 0.
            if (fLineX1 < fLineX2)
            {
                LineShape.X1 = 0;
                LineShape.X2 = (float)pNewSize.X;
            }
            else
            {
                LineShape.X1 = (float)pNewSize.X;
                LineShape.X2 = 0;
            }

            if (fLineY1 < fLineY2)
            {
                LineShape.Y1 = 0;
                LineShape.Y2 = (float)pNewSize.Y;
            }
            else
            {
                LineShape.Y1 = (float)pNewSize.Y;
                LineShape.Y2 = 0;
            }

            // The Canvas was just sized to pNewSize, so that becomes the restore size and is
            // written into the stored JSON.
            sRestoreSize = new Size(pNewSize.X, pNewSize.Y);
            UpdateRestoreSize();

        }

        // 当比例发生变动时，调整图形的大小
        protected override void UpdateMarkShape(Point pNewSize, bool animate = false, float fDurationTime = 0f, EasingFunctionBase easing = null)
        {
            try
            {
                RestoreShape(pNewSize);

                // Fields are read again after RestoreShape, so the rest works on the shapes
                // actually in the tree.
                cShapeBox = vbShapeBox.Child as Canvas;
                LineShape = cShapeBox.Children[0] as Line;
                pArrow = cShapeBox.Children[1] as Polygon;

                // 更新viewbox的尺寸
                UpdateViewbox(pNewSize, fDurationTime);

                // 更改线条显示粗细
                if (fDurationTime == 0)
                {
                    // Dropping any held thickness animation first lets the local value below show.
                    LineShape.ApplyAnimationClock(Shape.StrokeThicknessProperty, null);
                    pArrow.ApplyAnimationClock(Shape.StrokeThicknessProperty, null);

                    // The Viewbox scales the Canvas by pNewSize.X / sRestoreSize.Width, so
                    // dividing by that keeps the shown width at fLineWidth. Example: restore width
                    // 60, new width 120 and fLineWidth 2 give 1, drawn as 2.
                    LineShape.StrokeThickness = (float)sRestoreSize.Width / (float)pNewSize.X * fLineWidth;
                    pArrow.StrokeThickness = (float)sRestoreSize.Width / (float)pNewSize.X * fLineWidth;

                    // The head uses the same inverse scale, so it shows at about 10 pixels;
                    // vbShapeBox.Width already equals pNewSize.X after UpdateViewbox.
                    UpdateArrow(LineShape.X1, LineShape.Y1, LineShape.X2, LineShape.Y2, (float)sRestoreSize.Width * 10 / (float)vbShapeBox.Width);
                }
                else
                {
                    DoubleAnimation daLineWidth;

                    // Growing (a new width above the current Viewbox width) runs a quartic
                    // ease-out over a sixth of the duration. Shrinking runs a cubic ease-in over
                    // the whole duration. Both reach the same final thickness.
                    if (pNewSize.X > vbShapeBox.Width)
                    {
                        QuarticEase q = new QuarticEase();
                        q.EasingMode = EasingMode.EaseOut;
                        daLineWidth = new DoubleAnimation((float)sRestoreSize.Width / (float)pNewSize.X * fLineWidth, TimeSpan.FromMilliseconds(fDurationTime / 6))
                        {
                            EasingFunction = q,
                        };
                        daLineWidth.AccelerationRatio = 0.3;
                    }
                    else
                    {
                        CubicEase bob = new CubicEase();
                        bob.EasingMode = EasingMode.EaseIn;

                        daLineWidth = new DoubleAnimation((float)sRestoreSize.Width / (float)pNewSize.X * fLineWidth, TimeSpan.FromMilliseconds(fDurationTime))
                        {
                            EasingFunction = bob,
                        };
                    }

                    // One animation object drives both line and head thickness; on the line it
                    // composes with any animation already running.
                    LineShape.BeginAnimation(Shape.StrokeThicknessProperty, daLineWidth, HandoffBehavior.Compose);
                    // While the Viewbox animates, each tick sizes the head against the Viewbox's
                    // current width; on completion it uses the final width.
                    daLineWidth.CurrentTimeInvalidated += (object o, EventArgs e) =>
                    {
                        UpdateArrow(LineShape.X1, LineShape.Y1, LineShape.X2, LineShape.Y2, (float)sRestoreSize.Width * 10 / (float)vbShapeBox.Width);
                    };

                    daLineWidth.Completed += (object o, EventArgs e) =>
                    {
                        UpdateArrow(LineShape.X1, LineShape.Y1, LineShape.X2, LineShape.Y2, (float)sRestoreSize.Width * 10 / (float)pNewSize.X);
                    };

                    pArrow.BeginAnimation(Shape.StrokeThicknessProperty, daLineWidth);
                }
            }
            catch(Exception eE)
            {
                // Any failure is shown to the user in a message box instead of propagating.
                MessageBox.Show(eE.ToString());
            }
        }

        // 标注进入编辑状态
        public override StackPanel IntoEditState(FrameworkElement mainWindow, int iCurrentSlideAngle)
        {
            StackPanel sMarkInfoPannel = base.IntoEditState(mainWindow, iCurrentSlideAngle);

            // Reads the parts back by child index, as RestoreShape does.
            vbShapeBox = cMarkBox.Children[1] as Viewbox;
            cShapeBox = vbShapeBox.Child as Canvas;
            LineShape = cShapeBox.Children[0] as Line;
            pArrow = cShapeBox.Children[1] as Polygon;

            // 线段方向不同，所在的作标区域不同
            if (fLineX1 < fLineX2)
            {
                // Puts the committed ends on the box corners by direction, so the edit starts from
                // the box's current width and height.
                fLineX1 = 0;
                fLineX2 = fMarkBoxPixelWidth;
            }
            else
            {
                fLineX1 = fMarkBoxPixelWidth;
                fLineX2 = 0;
            }

            if (fLineY1 < fLineY2)
            {
                fLineY1 = 0;
                fLineY2 = fMarkBoxPixelHeight;
            }
            else
            {
                fLineY1 = fMarkBoxPixelHeight;
                fLineY2 = 0;
            }

            // The working copies start equal to the committed ends, so the handles appear at the
            // line ends.
            fNewLineX1 = fLineX1;
            fNewLineX2 = fLineX2;
            fNewLineY1 = fLineY1;
            fNewLineY2 = fLineY2;

            UpdateEditToolLocation(new Point(fMarkBoxPixelWidth, fMarkBoxPixelHeight));

            return sMarkInfoPannel;
        }

        // 保持编辑后的数据（点击编辑之后有效，退出编辑状态时）
        public override void SaveTempEdit()
        {
            // Commits the working ends. The Canvas, the Viewbox and the restore size then all take
            // the new box size, bringing the scale back to 1.
            fLineX1 = fNewLineX1;
            fLineX2 = fNewLineX2;
            fLineY1 = fNewLineY1;
            fLineY2 = fNewLineY2;

            sRestoreSize = new Size(fMarkBoxNewPixelWidth, fMarkBoxNewPixelHeight);

            cShapeBox.Width = fMarkBoxNewPixelWidth;
            cShapeBox.Height = fMarkBoxNewPixelHeight;

            UpdateViewbox(new Point(fMarkBoxNewPixelWidth, fMarkBoxNewPixelHeight));

            base.SaveTempEdit();
        }

        // 信息弹出框内的可编辑内容应该重载此方法赋予处理方法。
        public override void EditMarkInfo(MultiScaleImage mMainMultiScaleImage, float fScreenRatio)
        {
            // 相对SlideBox大盒子的左上角标注点
            Point pTemp = mMainMultiScaleImage.BoxPixelToControlPixel(new Point(fMarkBoxPixelLeft, fMarkBoxPixelTop));
            // The top-left in control pixels goes into fields left out of the JSON.
            fControlPixelLeft = (float)pTemp.X;
            fControlPixelTop = (float)pTemp.Y;

            // 标注点终点
            Point pPoint = new Point(fMarkBoxPixelLeft + fLineX2, fMarkBoxPixelTop + fLineY2);

            // 转换为图像坐标
            pTemp = mMainMultiScaleImage.BoxPixelToControlPixel(pPoint);

            // 转换为原始图像坐标
            Point pRealPoint = mMainMultiScaleImage.ControlPixelToSlidePixel(pTemp);

            // 转换为大体积数据下的原始图像坐标
            fRealLeft = (float)(pRealPoint.X * fWidthPerPixel);
            // The tip, at fLineX2/fLineY2 inside the box, goes from box to control to slide pixels
            // and is then multiplied by fWidthPerPixel on both axes. Example: slide pixel
            // (1000,500) at 0.25 per pixel gives 250 and 125 μm.
            fRealTop = (float)(pRealPoint.Y * fWidthPerPixel);

            base.EditMarkInfo(mMainMultiScaleImage, fScreenRatio);
        }

        // 取消临时编辑
        public override void CancelTempEdit()
        {
            // Returns the mark to its committed box: z-index 2, info panel visible, handles
            // removed.
            cMarkBox.SetValue(Panel.ZIndexProperty, 2);
            bInfoPannelBorder.Visibility = Visibility.Visible;

            RemoveEditTool();

            Point p1 = new Point(fMarkBoxPixelLeft, fMarkBoxPixelTop);
            Point p2 = new Point(fMarkBoxPixelWidth, fMarkBoxPixelHeight);

            UpdateMarkLocation(p1, p2);
            UpdateMarkInfoPannelLocation(bInfoPannelBorder, p2);

            // Committed ends are written back as they are. They match the committed box size, so
            // Canvas and Viewbox both take that size for a scale of 1.
            LineShape.X1 = fLineX1;
            LineShape.Y1 = fLineY1;
            LineShape.X2 = fLineX2;
            LineShape.Y2 = fLineY2;

            cShapeBox.Width = fMarkBoxPixelWidth;
            cShapeBox.Height = fMarkBoxPixelHeight;

            // Held Viewbox animations are cleared first, or they would hide the sizes set next.
            vbShapeBox.ApplyAnimationClock(Viewbox.WidthProperty, null);
            vbShapeBox.ApplyAnimationClock(Viewbox.HeightProperty, null);

            vbShapeBox.Width = p2.X;
            vbShapeBox.Height = p2.Y;

            // A held zoom animation would hide the thickness set here, for the head as well.
            LineShape.ApplyAnimationClock(Shape.StrokeThicknessProperty, null);
            pArrow.ApplyAnimationClock(Shape.StrokeThicknessProperty, null);
            LineShape.StrokeThickness = fLineWidth;
            pArrow.StrokeThickness = fLineWidth;

            // Head size 10 fits the scale of 1 just restored.
            UpdateArrow(fLineX1, fLineY1, fLineX2, fLineY2, 10);

            //标注基本长度和界面比例一致，为初始标注样式
            sRestoreSize = new Size(fMarkBoxPixelWidth, fMarkBoxPixelHeight);
            UpdateRestoreSize();
        }

        // 更新用于还原的尺寸信息
        protected void UpdateRestoreSize()
        {
            // Round-trips the JSON in MarkInfo.strInfo: it deserializes into a local ArrowMark,
            // replaces only sRestoreSize and serializes back. Members marked ScriptIgnore here are
            // not written.
            JavaScriptSerializer jJson = new JavaScriptSerializer();
            MarkInfo mInfo = cMarkBox.DataContext as QuavaRio.MarkInfo;
            ArrowMark rm = jJson.Deserialize<ArrowMark>(mInfo.strInfo);

            rm.sRestoreSize = sRestoreSize;

            mInfo.strInfo = jJson.Serialize(rm);

            cMarkBox.DataContext = mInfo;
        }


        // 添加编辑工具
        protected override void AddEditTool(FrameworkElement mainWindow)
        {

            // Appends three handles to cMarkBox; UpdateEditToolLocation looks for them from child
            // index 3 on.
            for (int i = 0; i < 3; i++)
            {
                var eShapeTool = new Label();
                eShapeTool.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkEditTool"]);
                cMarkBox.Children.Add(eShapeTool);

                eShapeTool.MouseLeftButtonDown += (object oSender, MouseButtonEventArgs mE) =>
                {
                    // Marking the event handled stops it bubbling to containing elements; the
                    // pressed handle's name selects the drag mode.
                    mE.Handled = true;
                    Label l = oSender as Label;
                    strEditToolName = l.Name;
                    // Flipped as the moves are, so the first move gives a true delta.
                    pEditStartPoint = PublicMethods.FlipPoint(gSlideBox, mE.GetPosition(mainWindow));
                };

                // Releasing over the handle ends the drag; the window-level handlers in
                // AddEditToolEvent end it as well.
                eShapeTool.MouseUp += (object oSender, MouseButtonEventArgs mE) =>
                {
                    strEditToolName = null;
                };

                eShapeTool.Cursor = Cursors.SizeAll;

                // These names are what the window MouseMove handler switches on.
                switch (i)
                {
                    case 0:
                        eShapeTool.Name = "Point1Tool";
                        break;
                    case 1:
                        eShapeTool.Name = "MMTool";
                        break;
                    case 2:
                        eShapeTool.Name = "Point2Tool";
                        break;
                }
            }

            UpdateEditToolLocation(new Point(fMarkBoxPixelWidth, fMarkBoxPixelHeight));
        }

        // 编辑过程中，编辑工具的位置会发生变动
        protected override void UpdateEditToolLocation(Point pNewSize)
        {
            for (int i = 3; i < cMarkBox.Children.Count; i++)
            {
                Label l = cMarkBox.Children[i] as Label;

                switch (l.Name)
                {
                    case "MMTool":
                        // Each handle sits 8 pixels up and left of its point: MMTool at the box
                        // centre, the end handles at the working line ends.
                        l.Margin = new Thickness(pNewSize.X / 2 - 8, pNewSize.Y / 2 - 8, 0, 0);
                        break;
                    case "Point1Tool":
                        l.Margin = new Thickness(fNewLineX1 - 8, fNewLineY1 - 8, 0, 0);
                        break;
                    case "Point2Tool":
                        l.Margin = new Thickness(fNewLineX2 - 8, fNewLineY2 - 8, 0, 0);
                        break;
                }
            }
        }

        // 为编辑工具添加mouseMove事件
        protected override void AddEditToolEvent(FrameworkElement mainWindow)
        {
            // Handlers go on the whole window so a drag keeps going when the pointer leaves the
            // small handle; mouse up or leaving the window ends it.
            mainWindow.MouseUp += (object oSender, MouseButtonEventArgs mE) =>
            {
                strEditToolName = null;
            };

            mainWindow.MouseLeave += (object oSender, MouseEventArgs mE) =>
            {
                strEditToolName = null;
            };

            mainWindow.MouseMove += (object oSender, MouseEventArgs mE) =>
            {
                // Moves act only in edit state with a handle pressed.
                if (bInEditState && strEditToolName != null)
                {
                    // The position is taken relative to the window root and flipped the same way
                    // as during drawing.
                    Point point = mE.GetPosition(null);


                    point = PublicMethods.FlipPoint(gSlideBox, point);

                    switch (strEditToolName)
                    {
                        // Dragging the tail keeps the tip fixed on screen and rebuilds the box as
                        // the bounding box of tip and pointer. Example: a box at (40,50) with tip
                        // (0,30) puts the tip at (40,80); pointer (120,20) then gives box (40,20)
                        // sized 80×60, tail (80,0) and tip (0,60).
                        case "Point1Tool":
                            float fRealMarkRight = fMarkBoxNewPixelLeft + fNewLineX2;
                            float fRealMarkBottom = fMarkBoxNewPixelTop + fNewLineY2;
                            float fMouseRight = (float)point.X;
                            float fMouseBottom = (float)point.Y;

                            fMarkBoxNewPixelLeft = fRealMarkRight < fMouseRight ? fRealMarkRight : fMouseRight;
                            fMarkBoxNewPixelTop = fRealMarkBottom < fMouseBottom ? fRealMarkBottom : fMouseBottom;
                            fMarkBoxNewPixelWidth = Math.Abs(fMouseRight - fRealMarkRight);
                            fMarkBoxNewPixelHeight = Math.Abs(fMouseBottom - fRealMarkBottom);

                            fNewLineX1 = fMouseRight - fMarkBoxNewPixelLeft;
                            fNewLineY1 = fMouseBottom - fMarkBoxNewPixelTop;
                            fNewLineX2 = fRealMarkRight - fMarkBoxNewPixelLeft;
                            fNewLineY2 = fRealMarkBottom - fMarkBoxNewPixelTop;
                            break;

                        case "MMTool":
                            // Moving shifts the box by the pointer delta since the last move;
                            // resetting pEditStartPoint keeps the deltas from piling up.
                            float fOffsetX = (float)(point.X - pEditStartPoint.X);
                            float fOffsetY = (float)(point.Y - pEditStartPoint.Y);
                            pEditStartPoint = point;

                            fMarkBoxNewPixelLeft += fOffsetX;
                            fMarkBoxNewPixelTop += fOffsetY;
                            break;

                        case "Point2Tool":
                            // Dragging the tip mirrors the tail case, holding the tail fixed.
                            float fRealMarkLeft2 = fMarkBoxNewPixelLeft + fNewLineX1;
                            float fRealMarkTop2 = fMarkBoxNewPixelTop + fNewLineY1;
                            float fMouseLeft2 = (float)point.X;
                            float fMouseTop2 = (float)point.Y;

                            fMarkBoxNewPixelLeft = fRealMarkLeft2 < fMouseLeft2 ? fRealMarkLeft2 : fMouseLeft2;
                            fMarkBoxNewPixelTop = fRealMarkTop2 < fMouseTop2 ? fRealMarkTop2 : fMouseTop2;
                            fMarkBoxNewPixelWidth = Math.Abs(fMouseLeft2 - fRealMarkLeft2);
                            fMarkBoxNewPixelHeight = Math.Abs(fMouseTop2 - fRealMarkTop2);

                            fNewLineX2 = fMouseLeft2 - fMarkBoxNewPixelLeft;
                            fNewLineY2 = fMouseTop2 - fMarkBoxNewPixelTop;
                            fNewLineX1 = fRealMarkLeft2 - fMarkBoxNewPixelLeft;
                            fNewLineY1 = fRealMarkTop2 - fMarkBoxNewPixelTop;
                            break;
                    }

                    // Box, both panels and handles follow every move. The shape is redrawn only on
                    // a resize, since moving keeps its size.
                    Point p1 = new Point(fMarkBoxNewPixelLeft, fMarkBoxNewPixelTop);
                    Point p2 = new Point(fMarkBoxNewPixelWidth, fMarkBoxNewPixelHeight);

                    UpdateMarkLocation(p1, p2);

                    UpdateMarkInfoPannelLocation(bEditBtnBorder, p2);
                    UpdateMarkInfoPannelLocation(bInfoPannelBorder, p2);

                    UpdateEditToolLocation(p2);

                    if (strEditToolName != "MMTool")
                        UpdateShapeWhenEdit();
                }
            };
        }

        // 编辑状态下父级图形发生改变
        protected void UpdateShapeWhenEdit()
        {
            // Clears held animations on the line ends so the local values below show.
            LineShape.ApplyAnimationClock(Line.X1Property, null);
            LineShape.ApplyAnimationClock(Line.Y1Property, null);
            LineShape.ApplyAnimationClock(Line.X2Property, null);
            LineShape.ApplyAnimationClock(Line.Y2Property, null);

            LineShape.X1 = fNewLineX1;
            LineShape.Y1 = fNewLineY1;
            LineShape.X2 = fNewLineX2;
            LineShape.Y2 = fNewLineY2;

            vbShapeBox.ApplyAnimationClock(Viewbox.WidthProperty, null);
            vbShapeBox.ApplyAnimationClock(Viewbox.HeightProperty, null);
            // Canvas and Viewbox both take the new box size, a scale of 1, so the plain line width
            // and head size 10 apply.
            vbShapeBox.Width = fMarkBoxNewPixelWidth;
            vbShapeBox.Height = fMarkBoxNewPixelHeight;
            LineShape.StrokeThickness = fLineWidth;
            pArrow.StrokeThickness = fLineWidth;

            cShapeBox.Width = fMarkBoxNewPixelWidth;
            cShapeBox.Height = fMarkBoxNewPixelHeight;

            UpdateArrow(fNewLineX1, fNewLineY1, fNewLineX2, fNewLineY2, 10);
        }

        // 更新viewbox的尺寸
        protected void UpdateViewbox(Point pNewSize, float fDurationTime = 0f)
        {
            // Reads the Viewbox back from index 1 of cMarkBox.
            vbShapeBox = cMarkBox.Children[1] as Viewbox;

            // A zero duration drops held animations and sets the size at once. Otherwise width and
            // height animate to the target with CubicEase in its default ease-out mode, composed
            // onto any running animation.
            if (fDurationTime == 0)
            {
                vbShapeBox.ApplyAnimationClock(Viewbox.WidthProperty, null);
                vbShapeBox.ApplyAnimationClock(Viewbox.HeightProperty, null);

                vbShapeBox.Width = pNewSize.X;
                vbShapeBox.Height = pNewSize.Y;
            }
            else
            {
                vbShapeBox.BeginAnimation(Viewbox.WidthProperty, new DoubleAnimation(pNewSize.X, TimeSpan.FromMilliseconds(fDurationTime))
                {
                    EasingFunction = new CubicEase(),
                }, HandoffBehavior.Compose);

                vbShapeBox.BeginAnimation(Viewbox.HeightProperty, new DoubleAnimation(pNewSize.Y, TimeSpan.FromMilliseconds(fDurationTime))
                {
                    EasingFunction = new CubicEase(),
                }, HandoffBehavior.Compose);
            }
        }

    }
}
