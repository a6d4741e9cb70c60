/*
 * Adds mouse dragging to WPF elements by hooking their mouse events with lambdas that capture
 * per-call local state, so each call gets its own drag state. The first overload moves a panel by
 * changing its Margin, listens for motion on the surrounding container, and raises the static
 * PannelMoved event on every step. The second overload drags a panel over a zoomable slide using
 * mouse capture and step-by-step deltas. On release it converts the panel's margin to a slide
 * ratio and writes it back into the JSON held in the mark box's DataContext. RestorePosition puts
 * a panel back in the centre.
 */
namespace CommonClassLibrary
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using MultilayerZoom.Controls;

    // 目标在于能让控件能够被用鼠标拖动
    public class MovePannel
    {
        // 定义委托
        // 改变位置事件
        public delegate void ChangePosition(object sender);
        // 改变位置事件
        public static event ChangePosition PannelMoved;

        // 为对象uPannel添加拖动事件
        public static void AddMovement(FrameworkElement uPannel, FrameworkElement uContainer)
        {
            // These locals are captured by the handlers below, so each dragged panel keeps its own
            // press flag, start point and starting margin.
            bool bEditMarkPannelPress = false;
            Point pMouseDownPoint = new Point(0, 0);
            Point pMouseMovePoint = new Point(0, 0);
            float fOldLeft = 0, fOldTop = 0;

            uPannel.MouseLeftButtonDown += new MouseButtonEventHandler((sender, e) =>
            {
                // The press is taken only on the panel, but motion and release are watched on the
                // container, so the drag keeps following the pointer when it moves faster than the
                // panel.
                bEditMarkPannelPress = true;
                // 获取鼠标相对于容器的位置
                pMouseDownPoint = e.GetPosition(uContainer);
                // 第四象限拖动
                uPannel.HorizontalAlignment = HorizontalAlignment.Left;
                uPannel.VerticalAlignment = VerticalAlignment.Top;
                Point pTempPoint = e.GetPosition(uPannel);
                // Turns the panel's current place into a left/top margin so it does not jump when
                // alignment switches: pointer at (300,200) in the container and (20,10) inside the
                // panel gives a margin of (280,190).
                uPannel.Margin = new Thickness(pMouseDownPoint.X - pTempPoint.X, pMouseDownPoint.Y - pTempPoint.Y, 0, 0);
                fOldLeft = (float)uPannel.Margin.Left;
                fOldTop = (float)uPannel.Margin.Top;
            });

            uContainer.MouseMove += new MouseEventHandler((sender, e) =>
            {
                if (bEditMarkPannelPress)
                {
                    pMouseMovePoint = e.GetPosition(uContainer);
                    // The offset is measured from the press point, not from the last move, and
                    // added to the margin saved at press: moving to (350,260) from (300,200) gives
                    // fX=50, fY=60 and a margin of (330,250).
                    float fX = (float)(pMouseMovePoint.X - pMouseDownPoint.X);
                    float fY = (float)(pMouseMovePoint.Y - pMouseDownPoint.Y);
                    uPannel.Margin = new Thickness(fOldLeft + fX, fOldTop + fY, 0, 0);
                    // The event is static and may have no subscribers; when raised, the moved
                    // panel is passed as the sender.
                    if (null != PannelMoved)
                    {
                        PannelMoved(uPannel);
                    }
                }
            });

            uContainer.MouseUp += new MouseButtonEventHandler((sender, e) =>
            {
                // Any mouse button released over the container ends the drag.
                bEditMarkPannelPress = false;
            });
            uContainer.MouseLeave += new MouseEventHandler((sender, e) =>
            {
                // Leaving the container also ends the drag, so the next move without a press does
                // nothing.
                bEditMarkPannelPress = false;
            });
        }

        // 此函数用来配合多倍率显示的缩放跟随
        // 为对象uPannel添加拖动事件
        public static void AddMovement(FrameworkElement uPannel, MultiScaleImage mMainMultiScaleImage
            , Canvas cMarkBox, float fScreenRatio)
        {
            bool bEditMarkPannelPress = false;
            Point pMouseDownPoint = new Point(0, 0);
            double dWidth = uPannel.ActualWidth;
            double dHeight = uPannel.ActualHeight;

            uPannel.MouseLeftButtonDown += new MouseButtonEventHandler((sender, e) =>
            {
                e.Handled = true;
                bEditMarkPannelPress = true;
                // Positions are taken with a null reference element, so they are in the
                // coordinates of the top-level root rather than of the panel, which itself moves
                // during the drag.
                pMouseDownPoint = e.GetPosition(null);
                // Capturing the mouse keeps move and up events coming to the panel even when the
                // pointer slips outside it.
                uPannel.CaptureMouse();
                uPannel.Cursor = Cursors.Hand;
                // Size is re-read at each press and reapplied on every move, so the panel keeps
                // this width and height while its margin changes.
                dWidth = uPannel.ActualWidth;
                dHeight = uPannel.ActualHeight;
            });

            uPannel.MouseMove += (sender, e) =>
            {
                e.Handled = true;
                if (bEditMarkPannelPress)
                {
                    // Adds only the motion since the last event to the current margin; the start
                    // point is then reset below. Example: margin left 100, last x 400, new x 410
                    // gives left 110, and 410 becomes the new reference.
                    double dDeltaX = e.GetPosition(null).X - pMouseDownPoint.X + uPannel.Margin.Left;
                    double dDeltaY = e.GetPosition(null).Y - pMouseDownPoint.Y + uPannel.Margin.Top;
                    // Clears any animation on Margin, since a running animation would override the
                    // local value set next.
                    uPannel.ApplyAnimationClock(FrameworkElement.MarginProperty, null);
                    uPannel.Margin = new Thickness(dDeltaX, dDeltaY, 0, 0);
                    pMouseDownPoint = e.GetPosition(null);
                    uPannel.Width = dWidth;
                    uPannel.Height = dHeight;
                }
            };

            uPannel.MouseUp += new MouseButtonEventHandler((sender, e) =>
            {
                e.Handled = true;
                if (bEditMarkPannelPress)
                {
                    bEditMarkPannelPress = false;
                    uPannel.ReleaseMouseCapture();
                    // Stores the panel position as a ratio of the slide rather than in screen
                    // pixels, so it can be placed again at another zoom.
                    Point pPannelNewPosition = mMainMultiScaleImage.BoxDeltaPixelToSlideRatio
                        (new Point(uPannel.Margin.Left, uPannel.Margin.Top));
                    QuavaRio.MarkInfo mi = cMarkBox.DataContext as QuavaRio.MarkInfo;
                    System.Web.Script.Serialization.JavaScriptSerializer jss
                        = new System.Web.Script.Serialization.JavaScriptSerializer();
                    // The mark is rebuilt from its stored JSON, updated and serialized back into
                    // the same MarkInfo.
                    Mark m = Mark.DeserializeMarkInfo(mi, jss, fScreenRatio);
                    m.cMarkBox = cMarkBox;
                    m.pInfoPanelRatioMargin = pPannelNewPosition;
                    // 还原
                    m.fLineWidth = m.fLineWidth * fScreenRatio;
                    mi.strInfo = jss.Serialize(m);
                    cMarkBox.DataContext = mi;
                }
            });

            uPannel.MouseLeave += new MouseEventHandler((sender, e) =>
            {
                // Leaving the panel also clears the drag flag, so later moves are ignored until
                // the next press.
                bEditMarkPannelPress = false;
            });
        }


        // 恢复位置
        public static void RestorePosition(FrameworkElement uPannel, FrameworkElement uContainer)
        {
            // Undoes the left/top alignment and margin set while dragging, so the panel returns to
            // the centre of its parent.
            uPannel.HorizontalAlignment = HorizontalAlignment.Center;
            uPannel.VerticalAlignment = VerticalAlignment.Center;
            uPannel.Margin = new Thickness(0, 0, 0, 0);
        }
    }
}
