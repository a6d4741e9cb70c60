/*
 * Implements a rectangle mark drawn over a slide image, sized in screen pixels and reported in
 * micrometres through fWidthPerPixel. Drawing needs MouseDownForDrawShape first, because it finds
 * the slide box and its flip values and sets bStartDrawShape; each MouseMoveForDrawShape then
 * sizes cMarkBox and the rectangle from the two corners and refreshes the info labels.
 * AddSpecialInfo registers the labels by name, and SetSpecialInfoValue later finds them by those
 * names. Editing goes through AddEditBtn, whose width and height boxes feed EditToolEvent.
 * EditToolEvent converts micrometres back to pixels and resizes the mark box, info panel, shape
 * and tool bar together.
 */
namespace CommonClassLibrary
{
    using System;
    using System.Windows;
    using static System.Windows.FrameworkElement;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;
    using System.Web.Script.Serialization;
    using System.Windows.Markup;
    using System.Windows.Input;
    using System.Text.RegularExpressions;

    public class RectangleMark : Mark
    {
        /// <summary>
        /// ScriptIgnore keeps the brush out of the JSON written by JavaScriptSerializer.
        /// </summary>
        [ScriptIgnore]
        public override Brush bLineColor
        {
            get { return _bLineColor; }
            set
            {
                // Setting the same brush again does nothing, which avoids needless writes to the
                // shape.
                if (_bLineColor == value) return;
                _bLineColor = value;
                if (RectangleShape != null)
                {
                    RectangleShape.Stroke = value;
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
                if (_fLineWidth == value) return;
                _fLineWidth = value;
                // While bStartSaveMark is set, the new width is stored but the visible stroke is
                // left as it is.
                if (RectangleShape != null && !bStartSaveMark)
                {
                    RectangleShape.StrokeThickness = value;
                }
            }
        }

        /// <summary>
        /// Public fields, so JavaScriptSerializer writes these computed sizes into the saved mark.
        /// </summary>
        public float fRealWidth;
        public float fRealHeight;
        public string strRealArea;

        [ScriptIgnore]
        private Rectangle RectangleShape = new Rectangle();
        private Point pStartPoint;
        
        public RectangleMark()
        {
            strShapeName = "Rectangle";
            // Later methods fetch the shape again as cMarkBox.Children[1], so the rectangle must
            // stay at that child index.
            cMarkBox.Children.Add(RectangleShape);

            RectangleShape.HorizontalAlignment = HorizontalAlignment.Left;
            RectangleShape.VerticalAlignment = VerticalAlignment.Top;
            // A fully transparent fill, unlike a null fill, makes the inside of the rectangle
            // respond to mouse hits.
            RectangleShape.Fill = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
        }


        // 添加矩形专有的控件面板信息
        protected override void AddSpecialInfo()
        {
            Label lWidth = new Label();
            Label lHeight = new Label();
            Label lArea = new Label();

            lWidth.SetValue(StyleProperty, rdDirectory["MarkInfoPannelLabel"]);
            lHeight.SetValue(StyleProperty, rdDirectory["MarkInfoPannelLabel"]);
            lArea.SetValue(StyleProperty, rdDirectory["MarkInfoPannelLabel"]);

            // The panel needs its own name scope for RegisterName to work and for FindName in
            // SetSpecialInfoValue to find these labels.
            NameScope.SetNameScope(sInfoPannel, new NameScope());
            sInfoPannel.RegisterName("lWidth", lWidth);
            sInfoPannel.RegisterName("lHeight", lHeight);
            sInfoPannel.RegisterName("lArea", lArea);

            sInfoPannel.Children.Add(lWidth);
            sInfoPannel.Children.Add(lHeight);
            sInfoPannel.Children.Add(lArea);
        }

        // 设置矩形专有的控件面板信息
        protected override void SetSpecialInfoValue()
        {
            bInfoPannelBorder.Visibility = Visibility.Visible;
            // The panel is fetched again from the border, so this works on the panel currently
            // shown.
            sInfoPannel = bInfoPannelBorder.Child as StackPanel;

            Label lWidth = sInfoPannel.FindName("lWidth") as Label;
            // Each label reads as the language text, a full-width colon, the value and its unit,
            // e.g. width 30 gives "…：30μm".
            lWidth.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkWidth] + "：" + fRealWidth + "μm";
            Label lHeight = sInfoPannel.FindName("lHeight") as Label;
            lHeight.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkHeight] + "：" + fRealHeight + "μm";
            Label lArea = sInfoPannel.FindName("lArea") as Label;
            lArea.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkArea] + "：" + strRealArea + "μm²";
        }

        // 响应鼠标按下，准备绘制标注
        public override void MouseDownForDrawShape(Point pScreenMouseDown)
        {
            // 获取切片父级元素以及切片方向参数
            gSlideBox = PublicMethods.FindSlideBox(cMarkBox);
            // The flip values are kept in pSlideScaleTransform and reused when the edit tool bar
            // is placed.
            pSlideScaleTransform = PublicMethods.GetSlideBoxFlipValue(gSlideBox);
            
            // 将屏幕坐标转换为标注坐标
            pStartPoint = PublicMethods.FlipPoint(gSlideBox, pScreenMouseDown);

            // 调整信息标注面板
            UpdateMarkInfoWhenFlip(bInfoPannelBorder, pSlideScaleTransform.X, pSlideScaleTransform.Y);

            bStartDrawShape = true;
        }

        // 响应鼠标移动，绘制标注
        public override void MouseMoveForDrawShape(Point pScreenMouseMove, float fRealLeft = 0, float fRealTop = 0)
        {
            // Moves before a press are ignored.
            if (!bStartDrawShape) return;
            // 将屏幕坐标转换为标注坐标
            pScreenMouseMove = PublicMethods.FlipPoint(gSlideBox, pScreenMouseMove);

            float X1 = (float)pStartPoint.X;
            float Y1 = (float)pStartPoint.Y;
            float X2 = (float)pScreenMouseMove.X;
            float Y2 = (float)pScreenMouseMove.Y;
            
            // Sorting the corners lets the drag go in any direction. Example: start (100,80) and
            // pointer (40,120) give left 40, top 80, right 100, bottom 120, width 60 and height
            // 40.
            fMarkBoxPixelLeft = (float)(X1 < X2 ? X1 : X2);
            fMarkBoxPixelTop = (float)(Y1 < Y2 ? Y1 : Y2);
            fMarkBoxPixelRight = (float)(X1 >= X2 ? X1 : X2);
            fMarkBoxPixelBottom = (float)(Y1 >= Y2 ? Y1 : Y2);

            fMarkBoxPixelHeight = (float)Math.Abs((Y2 - Y1));
            fMarkBoxPixelWidth = (float)Math.Abs((X2 - X1));

            cMarkBox.Margin = new Thickness(fMarkBoxPixelLeft, fMarkBoxPixelTop, 0, 0);
            cMarkBox.Width = fMarkBoxPixelWidth;
            cMarkBox.Height = fMarkBoxPixelHeight;
            RectangleShape.Width = fMarkBoxPixelWidth;
            RectangleShape.Height = fMarkBoxPixelHeight;
            // The info panel sits just right of the box, its left margin equal to the box width.
            bInfoPannelBorder.Margin = new Thickness(fMarkBoxPixelWidth, 0, 0, 0);

            CalculateSpecialInfoValue();
            SetSpecialInfoValue();
        }

        // 计算矩形信息值
        protected override void CalculateSpecialInfoValue()
        {
            // Example: 60 by 40 pixels at 0.5 μm per pixel gives 30 by 20 μm and an area text of
            // "600.00".
            fRealWidth = (float)Math.Round(fMarkBoxPixelWidth * fWidthPerPixel, 2);
            fRealHeight = (float)Math.Round(fMarkBoxPixelHeight * fWidthPerPixel, 2);
            strRealArea = Math.Round(fRealWidth * fRealHeight, 2).ToString("0.00");

        }

        // 进入编辑状态
        public override StackPanel IntoEditState(FrameworkElement mainWindow, int iCurrentSlideAngle)
        {
            // Points the field at the rectangle now in the box before the base class sets up
            // editing.
            RectangleShape = cMarkBox.Children[1] as Rectangle;
            return base.IntoEditState(mainWindow, iCurrentSlideAngle);
        }
        // 添加编辑按钮
        protected override StackPanel AddEditBtn(int iCurrentSlideAngle)
        {
            bEditBtnBorder.SetValue(StyleProperty, rdDirectory["MarkEditBtnBorder"]);

            StackPanel content = new StackPanel();
            // 宽高
            StackPanel panelWH = new StackPanel();
            panelWH.Orientation = Orientation.Horizontal;
            TextBlock widthText = new TextBlock();
            widthText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            widthText.Text = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkWidth] + "：";
            TextBox width = new TextBox();
            textBoxMarkWidth = width;
            TextBlock textWidthUnit = new TextBlock();
            textWidthUnit.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            textWidthUnit.Text = "μm";
            // This local hides the field of the same name and is computed fresh from the pixel
            // size.
            float fRealWidth = (float)Math.Round(fMarkBoxPixelWidth * fWidthPerPixel, 2);
            width.Text = fRealWidth.ToString();
            width.SetValue(StyleProperty, rdDirectory["MarkPannelTextBox"]);
            width.TextChanged += (sender, e) =>
            {
                try
                {
                    TextBox textBox = (TextBox)sender;
                    // Text such as "" or "." makes the conversion throw; the empty catch then
                    // leaves the mark unchanged.
                    float fWidthReal = Convert.ToSingle(textBox.Text);
                    // Only width comes from this box; height is the current new pixel height
                    // turned back into micrometres, so it stays the same.
                    EditToolEvent(fWidthReal, fMarkBoxNewPixelHeight * fWidthPerPixel);
                }
                catch
                {

                }
            };
            width.PreviewTextInput += TextBoxOnlyNumber;
            // Turning off the input method sends keystrokes straight through PreviewTextInput,
            // where TextBoxOnlyNumber filters them.
            InputMethod.SetIsInputMethodEnabled(width, false);
            panelWH.Children.Insert(0, widthText);
            panelWH.Children.Insert(1, width);
            panelWH.Children.Insert(2, textWidthUnit);

            // 高
            content.Children.Add(panelWH);
            StackPanel panelHeight = new StackPanel();
            panelHeight.Orientation = Orientation.Horizontal;
            TextBlock heightText = new TextBlock();
            heightText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            heightText.Text = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkHeight] + "：";
            TextBox height = new TextBox();
            textBoxMarkHeight = height;
            TextBlock textHeightUnit = new TextBlock();
            textHeightUnit.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            textHeightUnit.Text = "μm";
            float fRealHeight = (float)Math.Round(fMarkBoxPixelHeight * fWidthPerPixel, 2);
            height.Text = fRealHeight.ToString();
            height.TextChanged += (sender, e) =>
            {
                try
                {
                    TextBox textBox = (TextBox)sender;
                    float fHeightReal = Convert.ToSingle(textBox.Text);
                    // Mirrors the width box: the current new pixel width, in micrometres, is
                    // passed with the typed height.
                    EditToolEvent(fMarkBoxNewPixelWidth * fWidthPerPixel, fHeightReal);
                }
                catch
                {

                }
            };
            height.PreviewTextInput += TextBoxOnlyNumber;
            InputMethod.SetIsInputMethodEnabled(height, false);
            height.SetValue(StyleProperty, rdDirectory["MarkPannelTextBox"]);
            panelHeight.Children.Insert(0, heightText);
            panelHeight.Children.Insert(1, height);
            panelHeight.Children.Insert(2, textHeightUnit);
            content.Children.Add(panelHeight);

            // 按钮
            StackPanel panelBtn = new StackPanel();
            panelBtn.Orientation = Orientation.Horizontal;
            Label btnConfirm = new Label();
            Label btnCancel = new Label();
            btnConfirm.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.Confirm];
            btnCancel.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.Cancel];
            btnConfirm.DataContext = cMarkBox;
            btnCancel.DataContext = cMarkBox;

            btnConfirm.SetValue(StyleProperty, rdDirectory["MarkInfoPannelBtn"]);
            btnCancel.SetValue(StyleProperty, rdDirectory["MarkInfoPannelBtn"]);
            btnConfirm.Margin = new Thickness(0);
            panelBtn.Children.Add(btnConfirm);
            panelBtn.Children.Add(btnCancel);
            content.Children.Add(panelBtn);

            bEditBtnBorder.Child = content;
            // A negative left margin equal to its width puts the edit tool bar just left of the
            // mark box.
            bEditBtnBorder.Margin = new Thickness(-bEditBtnBorder.Width, 0, 0, 0);

            UpdateMarkInfoWhenFlip(bEditBtnBorder, pSlideScaleTransform.X, pSlideScaleTransform.Y, iCurrentSlideAngle);
            cMarkBox.Children.Add(bEditBtnBorder);

            // Only the confirm/cancel row is returned, so the caller can attach its handlers; both
            // labels carry cMarkBox as DataContext.
            return panelBtn;
        }

        // 监听键盘输入，只允许输入数字键
        void TextBoxOnlyNumber(object sender, TextCompositionEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            // A leading dot on empty text is refused at once.
            if ("" == textBox.Text.Trim() && "." == e.Text)
            {
                e.Handled = true;
                return;
            }
            // Checks the text as it would be after the insert: digits with at most one dot. "12"
            // plus "." passes as "12."; "1.2" plus "." fails and is blocked.
            Regex re = new Regex(@"^[0-9]+$|^[0-9]*[.]{0,1}[0-9]*$");
            e.Handled = !re.IsMatch(textBox.Text.Insert(textBox.SelectionStart, e.Text));

            textBox.Text = textBox.Text.Trim();
        }

        // 编辑工具栏的事件
        void EditToolEvent(float fRealWidth, float fRealHeight)
        {
            try
            {
                // 实际尺寸转换为切片尺寸
                float fWidth = fRealWidth / fWidthPerPixel;
                float fHeight = fRealHeight / fWidthPerPixel;

                // The flip decides where the mark is drawn, not its size.
                fMarkBoxNewPixelWidth = fWidth;
                fMarkBoxNewPixelHeight = fHeight;
                // Negative results are clamped to zero.
                fMarkBoxNewPixelWidth = (fMarkBoxNewPixelWidth < 0 ? 0 : fMarkBoxNewPixelWidth);
                fMarkBoxNewPixelHeight = (fMarkBoxNewPixelHeight < 0 ? 0 : fMarkBoxNewPixelHeight);
                // Right and bottom are derived from the existing left and top, so resizing keeps
                // the top-left corner fixed.
                fMarkBoxNewPixelRight = (fMarkBoxNewPixelLeft + fMarkBoxNewPixelWidth);
                fMarkBoxNewPixelBottom = (fMarkBoxNewPixelTop + fMarkBoxNewPixelHeight);

                Point pNewPosition = new Point(fMarkBoxNewPixelLeft, fMarkBoxNewPixelTop);
                Point pNewSize = new Point(fMarkBoxNewPixelWidth, fMarkBoxNewPixelHeight);

                // 标注外框
                UpdateMarkLocation(pNewPosition, pNewSize);
                // 编辑工具栏
                bEditBtnBorder.ApplyAnimationClock(MarginProperty, null);
                // The tool bar's animation is cleared first, and its rendered width is used to
                // keep it flush against the left edge.
                bEditBtnBorder.Margin = new Thickness(-bEditBtnBorder.ActualWidth, 0, 0, 0);
                // 信息面板
                Point pNewInfoPanelPosition = new Point(pNewSize.X, 0);
                UpdateMarkInfoPannelLocation(bInfoPannelBorder, pNewInfoPanelPosition);
                // 标注形状
                UpdateMarkShapeWhenEdit(pNewSize);
                // 编辑工具栏
                UpdateEditToolLocation(pNewSize);
            }
            catch
            {

            }
        }

        // 通过修改矩形来修改形状
        protected override void UpdateMarkShape(Point pNewSize, bool animate = false
            , float fDurationTime = 0, EasingFunctionBase easing = null)
        {
            try
            {
                RectangleShape = cMarkBox.Children[1] as Rectangle;
                // An unchanged size returns at once.
                if(pNewSize.X == RectangleShape.Width && pNewSize.Y == RectangleShape.Height)
                {
                    return;
                }
                // A zero duration clears running animations so the plain values take effect;
                // otherwise width and height animate. Compose hands off from any animation already
                // running.
                if (fDurationTime == 0)
                {
                    RectangleShape.ApplyAnimationClock(WidthProperty, null);
                    RectangleShape.ApplyAnimationClock(HeightProperty, null);
                    RectangleShape.Width = pNewSize.X;
                    RectangleShape.Height = pNewSize.Y;
                }
                else
                {
                    RectangleShape.BeginAnimation(WidthProperty
                        , new DoubleAnimation(pNewSize.X, TimeSpan.FromMilliseconds(fDurationTime))
                        {
                            EasingFunction = easing
                        }, HandoffBehavior.Compose
                        );
                    RectangleShape.BeginAnimation(HeightProperty
                        , new DoubleAnimation(pNewSize.Y, TimeSpan.FromMilliseconds(fDurationTime))
                        {
                            EasingFunction = easing
                        }, HandoffBehavior.Compose
                        );
                }
            }
            catch
            {

            }
        }

        // 添加标注通用信息
        protected override StackPanel AddNormalMarkInfo()
        {
            TextBlock name = new TextBlock();
            TextBlock description = new TextBlock();
            name.Text = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkName] 
                + "：" + strMarkName;
            description.Text = PublicMethods.listCurrentLanguage[(int)LanguageIndex.MarkDescription] 
                + "：" + strMarkDescription;
            // Name and description are shown disabled, as read-only text above the rectangle
            // labels.
            name.IsEnabled = false;
            description.IsEnabled = false;
            name.SetValue(StyleProperty, rdDirectory["MarkInfoPannelTextBox"]);
            description.SetValue(StyleProperty, rdDirectory["MarkInfoPannelTextBox"]);
            // Inserted at positions 0 and 1, so they appear before the labels added by
            // AddSpecialInfo; the button row is added last.
            sInfoPannel.Children.Insert(0, name);
            sInfoPannel.Children.Insert(1, description);

            StackPanel panelBtn = new StackPanel();
            panelBtn.Orientation = Orientation.Horizontal;
            Label btnEdit = new Label();
            Label btnSave = new Label();
            Label btnShare = new Label();
            Label btnDelete = new Label();
            btnEdit.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.Edit];
            btnSave.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.Save];
            btnShare.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.Share];
            btnDelete.Content = PublicMethods.listCurrentLanguage[(int)LanguageIndex.Delete];

            btnEdit.DataContext = cMarkBox;
            btnSave.DataContext = cMarkBox;
            btnShare.DataContext = cMarkBox;
            btnDelete.DataContext = cMarkBox;

            btnEdit.SetValue(StyleProperty, rdDirectory["MarkInfoPannelBtn"]);
            btnSave.SetValue(StyleProperty, rdDirectory["MarkInfoPannelBtn"]);
            btnShare.SetValue(StyleProperty, rdDirectory["MarkInfoPannelBtn"]);
            btnDelete.SetValue(StyleProperty, rdDirectory["MarkInfoPannelBtn"]);
            btnEdit.Margin = new Thickness(0);
            panelBtn.Children.Add(btnEdit);
            panelBtn.Children.Add(btnSave);
            panelBtn.Children.Add(btnShare);
            panelBtn.Children.Add(btnDelete);
            sInfoPannel.Children.Add(panelBtn);
            return panelBtn;
        }

        // 编辑状态变更矩形大小
        protected override void UpdateMarkShapeWhenEdit(Point pNewSize)
        {
            RectangleShape = cMarkBox.Children[1] as Rectangle;
            // Sets the size directly, without the animation path of UpdateMarkShape.
            RectangleShape.Width = pNewSize.X;
            RectangleShape.Height = pNewSize.Y;
        }
    }
}
