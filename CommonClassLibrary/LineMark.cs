/*
 * Draws a straight-line mark by dragging and lets it be edited through three handles: one for each
 * end and one that moves the whole line. The line sits inside a pixel box whose corner is the
 * top-left of its two end points. Its X1/Y1/X2/Y2 are kept relative to that box, so which end sits
 * at 0 records the drag direction. Drawing uses the same press-then-move path as the other marks
 * and shows the length in micrometres. While editing, handle moves change a pending copy of the
 * coordinates (fNewLine*); SaveTempEdit commits that copy into fLine*, and CancelTempEdit restores
 * it from fLine*.
 */
using System;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using MultilayerZoom.Controls;

namespace CommonClassLibrary
{
    public class LineMark : Mark
    {
        /// <summary>
        /// Diagonal of the pixel box times fWidthPerPixel, rounded to two places by
        /// CalculateSpecialInfoValue.
        /// </summary>
        public float fRealLength;

        /// <summary>
        /// ScriptIgnore keeps this property out of JavaScriptSerializer output. The setter copies a
        /// new brush onto the line stroke and skips a repeated assignment of the same brush.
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
                if (LineShape != null)
                {
                    LineShape.Stroke = value;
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
                // While bStartSaveMark is set only the stored width changes, not the drawn stroke
                // thickness.
                if (LineShape != null && !bStartSaveMark)
                {
                    LineShape.StrokeThickness = value;
                }
            }
        }

        private Point pStartPoint;
        private Line LineShape = new Line();

        /// <summary>
        /// Committed end points relative to the box, filled by OverDrawShape and IntoEditState.
        /// UpdateMarkShape reads them to tell which way the line runs.
        /// </summary>
        public float fLineX1, fLineY1, fLineX2, fLineY2;

        //In EditState
        private float fNewLineX1, fNewLineY1, fNewLineX2, fNewLineY2;

        public LineMark()
        {
            strShapeName = "Line";
            // The line becomes a child of the mark box here, and later methods read it back from
            // child index 1.
            cMarkBox.Children.Add(LineShape);
            LineShape.HorizontalAlignment = HorizontalAlignment.Left;
            LineShape.VerticalAlignment = VerticalAlignment.Top;
        }

        public override void MouseDownForDrawShape(Point pScreenMouseDown)
        {
            gSlideBox = PublicMethods.FindSlideBox(cMarkBox);
            pSlideScaleTransform = PublicMethods.GetSlideBoxFlipValue(gSlideBox);
            // The start point is flipped so it matches the flipped move points, and
            // bStartDrawShape must be set before moves have any effect.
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
            fMarkBoxPixelWidth = Math.Abs(fEndX - fStartX);
            fMarkBoxPixelHeight = Math.Abs(fEndY - fStartY);
            fMarkBoxPixelLeft = fStartX < fEndX ? fStartX : fEndX;
            fMarkBoxPixelTop = fStartY < fEndY ? fStartY : fEndY;

            // Each box side is at least fLineWidth, so a purely horizontal or vertical drag still
            // gives a box with size; a flat 60 px drag with line width 2 gives a 60 by 2 box.
            fMarkBoxPixelWidth = fMarkBoxPixelWidth > fLineWidth ? fMarkBoxPixelWidth : fLineWidth;
            fMarkBoxPixelHeight = fMarkBoxPixelHeight > fLineWidth ? fMarkBoxPixelHeight : fLineWidth;
            cMarkBox.Margin = new Thickness(fMarkBoxPixelLeft, fMarkBoxPixelTop, 0, 0);
            cMarkBox.Width = fMarkBoxPixelWidth;
            cMarkBox.Height = fMarkBoxPixelHeight;

            // The ends are placed relative to the box's top-left corner. For start (100,50) and
            // end (40,90), the box has left 40 and top 50, with X1=60, Y1=0, X2=0, Y2=40. Point 1
            // therefore lands on the press point and point 2 on the mouse.
            LineShape.X1 = fEndX >= fStartX ? 0 : fStartX - fEndX;
            LineShape.Y1 = fEndY >= fStartY ? 0 : fStartY - fEndY;
            LineShape.X2 = fEndX >= fStartX ? fEndX - fStartX : 0;
            LineShape.Y2 = fEndY >= fStartY ? fEndY - fStartY : 0;

            // The info panel is offset by the box width, placing it to the right of the box.
            bInfoPannelBorder.Margin = new Thickness(fMarkBoxPixelWidth, 0, 0, 0);
            CalculateSpecialInfoValue();
            SetSpecialInfoValue();
        }

        protected override void AddSpecialInfo()
        {
            Label lWidthLabel = new Label();
            lWidthLabel.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkInfoPannelLabel"]);
            NameScope.SetNameScope(sInfoPannel, new NameScope());
            sInfoPannel.RegisterName("lWidth", lWidthLabel);
            // The name scope lets SetSpecialInfoValue find this label as "lWidth".
            sInfoPannel.Children.Add(lWidthLabel);
        }

        protected override void CalculateSpecialInfoValue()
        {
            // The length is the box diagonal; a 60 by 80 box gives 100 px, and at 0.5 per pixel
            // that is 50 μm.
            float fPixelLength = (float)Math.Round(Math.Sqrt(Math.Pow(fMarkBoxPixelWidth, 2) + Math.Pow(fMarkBoxPixelHeight, 2)), 2);
            fRealLength = (float)Math.Round(fPixelLength * fWidthPerPixel, 2);
        }

        protected override void SetSpecialInfoValue()
        {
            bInfoPannelBorder.Visibility = Visibility.Visible;
            Label lWidthLabel = sInfoPannel.FindName("lWidth") as Label;
            // The label shows the current language list's entry followed by the length in
            // micrometres.
            lWidthLabel.Content = PublicMethods.listCurrentLanguage[125] + "：" + fRealLength.ToString() + "μm";
        }

        public override void OverDrawShape()
        {
            // The final drawn coordinates are copied into the committed fields before the base
            // class finishes the drawing.
            fLineX1 = (float)LineShape.X1;
            fLineY1 = (float)LineShape.Y1;
            fLineX2 = (float)LineShape.X2;
            fLineY2 = (float)LineShape.Y2;
            base.OverDrawShape();
        }

        protected override void UpdateMarkShape(Point pNewSize, bool animate = false, float fDurationTime = 0, EasingFunctionBase easing = null)
        {
            // The line is read back from child index 1 so the field matches the element in the
            // box.
            LineShape = cMarkBox.Children[1] as Line;

            // Resizing keeps the direction: the end that was smaller stays at 0 and the other
            // moves to the new size. X1=60, X2=0 with a new width of 120 gives X1=120, X2=0, and
            // equal values take the else branch.
            if (fLineX1 < fLineX2)
            {
                fLineX1 = 0f;
                fLineX2 = (float)pNewSize.X;
            }
            else
            {
                fLineX1 = (float)pNewSize.X;
                fLineX2 = 0f;
            }
            if (fLineY1 < fLineY2)
            {
                fLineY1 = 0f;
                fLineY2 = (float)pNewSize.Y;
            }
            else
            {
                fLineY1 = (float)pNewSize.Y;
                fLineY2 = 0f;
            }
            // With zero duration all four clocks are cleared first, so the directly set
            // coordinates are not overridden by a running animation.
            if (fDurationTime == 0)
            {
                LineShape.ApplyAnimationClock(Line.X1Property, null);
                LineShape.ApplyAnimationClock(Line.Y1Property, null);
                LineShape.ApplyAnimationClock(Line.X2Property, null);
                LineShape.ApplyAnimationClock(Line.Y2Property, null);
                LineShape.X1 = fLineX1;
                LineShape.Y1 = fLineY1;
                LineShape.X2 = fLineX2;
                LineShape.Y2 = fLineY2;
            }
            else
            {
                // Each end coordinate eases with a cubic curve over fDurationTime milliseconds,
                // composed from its current animated value.
                LineShape.BeginAnimation(Line.X1Property, new DoubleAnimation(fLineX1, TimeSpan.FromMilliseconds(fDurationTime)) { EasingFunction = new CubicEase() }, HandoffBehavior.Compose);
                LineShape.BeginAnimation(Line.Y1Property, new DoubleAnimation(fLineY1, TimeSpan.FromMilliseconds(fDurationTime)) { EasingFunction = new CubicEase() }, HandoffBehavior.Compose);
                LineShape.BeginAnimation(Line.X2Property, new DoubleAnimation(fLineX2, TimeSpan.FromMilliseconds(fDurationTime)) { EasingFunction = new CubicEase() }, HandoffBehavior.Compose);
                LineShape.BeginAnimation(Line.Y2Property, new DoubleAnimation(fLineY2, TimeSpan.FromMilliseconds(fDurationTime)) { EasingFunction = new CubicEase() }, HandoffBehavior.Compose);
            }
        }

        public override StackPanel IntoEditState(FrameworkElement mainWindow, int iCurrentSlideAngle)
        {
            // The on-screen coordinates are copied into both the committed and the pending sets,
            // so edits start from the visible line and a cancel has values to restore.
            LineShape = cMarkBox.Children[1] as Line;
            fLineX1 = (float)LineShape.X1;
            fLineX2 = (float)LineShape.X2;
            fLineY1 = (float)LineShape.Y1;
            fLineY2 = (float)LineShape.Y2;

            fNewLineX1 = fLineX1;
            fNewLineX2 = fLineX2;
            fNewLineY1 = fLineY1;
            fNewLineY2 = fLineY2;
            return base.IntoEditState(mainWindow, iCurrentSlideAngle);
        }

        public override void SaveTempEdit()
        {
            // The pending coordinates from handle drags become the committed ones before the base
            // class saves the rest of the edit.
            fLineX1 = fNewLineX1;
            fLineX2 = fNewLineX2;
            fLineY1 = fNewLineY1;
            fLineY2 = fNewLineY2;

            base.SaveTempEdit();
        }

        public override void CancelTempEdit()
        {
            // The cancel raises the box back to z-index 2, shows the info panel and removes the
            // handles. It returns the box to its saved pixel position and size, resets the pending
            // coordinates from the committed ones and redraws the line.
            cMarkBox.SetValue(Panel.ZIndexProperty, 2);
            bInfoPannelBorder.Visibility = Visibility.Visible;
            RemoveEditTool();
            Point pTempPosition = new Point(fMarkBoxPixelLeft, fMarkBoxPixelTop);
            Point pTempSize = new Point(fMarkBoxPixelWidth, fMarkBoxPixelHeight);
            UpdateMarkLocation(pTempPosition, pTempSize);
            UpdateMarkInfoPannelLocation(bInfoPannelBorder, pTempSize);
            fNewLineX1 = fLineX1;
            fNewLineX2 = fLineX2;
            fNewLineY1 = fLineY1;
            fNewLineY2 = fLineY2;

            UpdateShapeWhenEdit();
        }

        protected override void AddEditTool(FrameworkElement mainWindow)
        {
            // The three handles are appended after the children already in the box, and
            // UpdateEditToolLocation treats every child from index 3 as a handle. Each name is set
            // after its handler is attached and read when the handle is pressed.
            for (int i = 0; i < 3; i++)
            {
                Label lMarkTool = new Label();
                lMarkTool.SetValue(FrameworkElement.StyleProperty, rdDirectory["MarkEditTool"]);
                cMarkBox.Children.Add(lMarkTool);
                lMarkTool.MouseLeftButtonDown += delegate (object oSender, MouseButtonEventArgs mE)
                {
                    // Marking the press handled keeps it from reaching other handlers, and the
                    // handle's name selects the behaviour in the window's mouse-move handler.
                    mE.Handled = true;
                    Label l = oSender as Label;
                    strEditToolName = l.Name;
                    // The press point is kept for the move handle, which works by deltas from the
                    // previous mouse position. It is flipped as the moves are.
                    pEditStartPoint = PublicMethods.FlipPoint(gSlideBox, mE.GetPosition(mainWindow));
                };
                // Releasing over a handle ends the drag; the window's mouse-up and mouse-leave
                // handlers end it as well.
                lMarkTool.MouseUp += delegate (object oSender, MouseButtonEventArgs mE)
                {
                    strEditToolName = null;
                };
                lMarkTool.Cursor = Cursors.SizeAll;
                switch (i)
                {
                    case 0:
                        lMarkTool.Name = "Point1Tool";
                        break;
                    case 1:
                        lMarkTool.Name = "MMTool";
                        break;
                    case 2:
                        lMarkTool.Name = "Point2Tool";
                        break;
                    default:
                        break;
                }
            }
            // The handles are positioned for the current box size straight away.
            UpdateEditToolLocation(new Point(fMarkBoxPixelWidth, fMarkBoxPixelHeight));
        }
        protected override void UpdateEditToolLocation(Point pNewSize)
        {
            // Each handle is set 8 pixels up and left of the point it controls. The end handles
            // use the pending coordinates and the move handle uses the box centre.
            for (int i = 3; i < cMarkBox.Children.Count; i++)
            {
                Label l = cMarkBox.Children[i] as Label;
                switch (l.Name)
                {
                    case "MMTool":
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
        protected override void AddEditToolEvent(FrameworkElement mainWindow)
        {
            // Moves are tracked on the whole window, so a drag continues outside the handle;
            // releasing the button or leaving the window clears the active handle.
            mainWindow.MouseUp += delegate (object oSender, MouseButtonEventArgs mE)
            {
                strEditToolName = null;
            };
            mainWindow.MouseLeave += delegate (object oSender, MouseEventArgs mE)
            {
                strEditToolName = null;
            };
            mainWindow.MouseMove += delegate (object oSender, MouseEventArgs mE)
            {
                // Only a held handle in edit state changes anything.
                if (bInEditState && strEditToolName != null)
                {
                    Point pCurrentMousePosition;
                    pCurrentMousePosition = mE.GetPosition(null);
                    // The mouse position is flipped the same way as the press point.
                    pCurrentMousePosition = PublicMethods.FlipPoint(gSlideBox, pCurrentMousePosition);
                    float fOriginX1, fOriginY1, fOriginX2, fOriginY2, fDeltaX, fDeltaY,
                        fMouseNewX, fMouseNewY;
                    switch (strEditToolName)
                    {
                        case "Point1Tool":                           //Point1
                            // Dragging point 1 keeps point 2 fixed at its absolute position,
                            // rebuilds the box between it and the mouse, and sets both ends
                            // relative to the new box. With left 40, top 50, X2=0 and Y2=40 the
                            // fixed point is (40,90). A mouse at (120,30) then gives a box of left
                            // 40, top 30, 80 by 60, with X1=80, Y1=0, X2=0, Y2=60.
                            fOriginX1 = fMarkBoxNewPixelLeft + fNewLineX2;
                            fOriginY1 = fMarkBoxNewPixelTop + fNewLineY2;
                            fMouseNewX = (float)pCurrentMousePosition.X;
                            fMouseNewY = (float)pCurrentMousePosition.Y;
                            fMarkBoxNewPixelLeft = fOriginX1 < fMouseNewX ? fOriginX1 : fMouseNewX;
                            fMarkBoxNewPixelTop = fOriginY1 < fMouseNewY ? fOriginY1 : fMouseNewY;
                            fMarkBoxNewPixelWidth = Math.Abs(fMouseNewX - fOriginX1);
                            fMarkBoxNewPixelHeight = Math.Abs(fMouseNewY - fOriginY1);
                            //1>2
                            fNewLineX1 = fMouseNewX - fMarkBoxNewPixelLeft;
                            fNewLineY1 = fMouseNewY - fMarkBoxNewPixelTop;
                            fNewLineX2 = fOriginX1 - fMarkBoxNewPixelLeft;
                            fNewLineY2 = fOriginY1 - fMarkBoxNewPixelTop;
                            break;
                        case "MMTool":
                            // The move handle shifts the box by the change since the previous
                            // event and then resets pEditStartPoint, so the deltas do not build
                            // up. Size and coordinates stay the same.
                            fDeltaX = (float)(pCurrentMousePosition.X - pEditStartPoint.X);
                            fDeltaY = (float)(pCurrentMousePosition.Y - pEditStartPoint.Y);
                            pEditStartPoint = pCurrentMousePosition;
                            fMarkBoxNewPixelLeft += fDeltaX;
                            fMarkBoxNewPixelTop += fDeltaY;
                            break;
                        case "Point2Tool":                           //Point2
                            // Point 2 works like point 1 with the roles swapped: point 1 stays
                            // fixed and point 2 follows the mouse.
                            fOriginX2 = fMarkBoxNewPixelLeft + fNewLineX1;
                            fOriginY2 = fMarkBoxNewPixelTop + fNewLineY1;
                            fMouseNewX = (float)pCurrentMousePosition.X;
                            fMouseNewY = (float)pCurrentMousePosition.Y;
                            fMarkBoxNewPixelLeft = fOriginX2 < fMouseNewX ? fOriginX2 : fMouseNewX;
                            fMarkBoxNewPixelTop = fOriginY2 < fMouseNewY ? fOriginY2 : fMouseNewY;
                            fMarkBoxNewPixelWidth = Math.Abs(fMouseNewX - fOriginX2);
                            fMarkBoxNewPixelHeight = Math.Abs(fMouseNewY - fOriginY2);
                            //2>1
                            fNewLineX2 = fMouseNewX - fMarkBoxNewPixelLeft;
                            fNewLineY2 = fMouseNewY - fMarkBoxNewPixelTop;
                            fNewLineX1 = fOriginX2 - fMarkBoxNewPixelLeft;
                            fNewLineY1 = fOriginY2 - fMarkBoxNewPixelTop;
                            break;
                        default:
                            break;
                    }

                    Point pNewMarkPosition = new Point(fMarkBoxNewPixelLeft, fMarkBoxNewPixelTop);
                    Point pMarkBoxNewPixelSize = new Point(fMarkBoxNewPixelWidth, fMarkBoxNewPixelHeight);
                    // On each move the box, both panels and the handles are moved to the new
                    // pending position and size.
                    UpdateMarkLocation(pNewMarkPosition, pMarkBoxNewPixelSize);
                    UpdateMarkInfoPannelLocation(bEditBtnBorder, pMarkBoxNewPixelSize);
                    UpdateMarkInfoPannelLocation(bInfoPannelBorder, pMarkBoxNewPixelSize);
                    UpdateEditToolLocation(pMarkBoxNewPixelSize);
                    // The line is redrawn only for end-handle drags, because the move handle
                    // leaves the relative coordinates unchanged.
                    if (strEditToolName != "MMTool")
                    {
                        UpdateShapeWhenEdit();
                    }
                }
            };
        }

        /// <summary>
        /// Draws the pending coordinates directly, clearing animation clocks first so an earlier
        /// animation from UpdateMarkShape cannot override them.
        /// </summary>
        protected void UpdateShapeWhenEdit()
        {
            LineShape = cMarkBox.Children[1] as Line;
            LineShape.ApplyAnimationClock(Line.X1Property, null);
            LineShape.ApplyAnimationClock(Line.Y1Property, null);
            LineShape.ApplyAnimationClock(Line.X2Property, null);
            LineShape.ApplyAnimationClock(Line.Y2Property, null);
            LineShape.X1 = fNewLineX1;
            LineShape.Y1 = fNewLineY1;
            LineShape.X2 = fNewLineX2;
            LineShape.Y2 = fNewLineY2;
        }
    }
}
