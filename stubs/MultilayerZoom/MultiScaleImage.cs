// Stand-in for the slide viewer's deep-zoom renderer control (MultilayerZoom.Controls.MultiScaleImage),
// which is not part of this repository. It renders nothing: it only holds the open slide and the
// scale, and converts between box pixels (the slide box grid around the control), control pixels,
// slide pixels (level 1) and slide ratios (fractions of the ROI width and height), as the marks call.
using System.Windows;
using System.Windows.Controls;
using SliceInterface;

namespace MultilayerZoom.Controls
{
    /// <summary>
    /// 图像源
    /// </summary>
    public class MultiScaleTileSource
    {
        public ZYPSlice sbcCurrentSlide;
    }

    public class MultiScaleImage : Control
    {
        public MultiScaleTileSource Source { get; set; }

        /// <summary>
        /// 控件像素与玻片像素之比
        /// </summary>
        public double fTargetScale = 1;

        public bool bMouseDragAvailable = true;

        public bool bMouseWheelAvailable = true;

        #region 坐标转换
        private Size SlidePixelSize()
        {
            ZYPSlice zsSlide = Source.sbcCurrentSlide;
            return new Size(zsSlide.iROIWidth * 256.0, zsSlide.iROIHeight * 256.0);
        }

        public Point BoxPixelToControlPixel(Point pBoxPixel)
        {
            UIElement uBox = ((Parent as FrameworkElement)?.Parent ?? Parent) as UIElement;
            return uBox == null ? pBoxPixel : uBox.TranslatePoint(pBoxPixel, this);
        }

        public Point ControlPixelToSlidePixel(Point pControlPixel)
        {
            return new Point(pControlPixel.X / fTargetScale, pControlPixel.Y / fTargetScale);
        }

        public Point BoxPixelToSlideRatio(Point pBoxPixel, int iLevel = 1)
        {
            Point pSlidePixel = ControlPixelToSlidePixel(BoxPixelToControlPixel(pBoxPixel));
            Size szSlide = SlidePixelSize();
            return new Point(pSlidePixel.X / szSlide.Width, pSlidePixel.Y / szSlide.Height);
        }

        public Point SlideRatioToBoxPixel(Point pRatio)
        {
            Point pControlPixel = SlideDeltaRatioToBoxPixel(pRatio);
            UIElement uBox = ((Parent as FrameworkElement)?.Parent ?? Parent) as UIElement;
            return uBox == null ? pControlPixel : TranslatePoint(pControlPixel, uBox);
        }

        public Point SlideDeltaRatioToBoxPixel(Point pDeltaRatio)
        {
            Size szSlide = SlidePixelSize();
            return new Point(pDeltaRatio.X * szSlide.Width * fTargetScale, pDeltaRatio.Y * szSlide.Height * fTargetScale);
        }

        public Point BoxDeltaPixelToSlideRatio(Point pDeltaPixel)
        {
            Size szSlide = SlidePixelSize();
            return new Point(pDeltaPixel.X / fTargetScale / szSlide.Width, pDeltaPixel.Y / fTargetScale / szSlide.Height);
        }

        public Size BoxDeltaPixelToSlideRatio(Size szDeltaPixel)
        {
            Point pRatio = BoxDeltaPixelToSlideRatio(new Point(szDeltaPixel.Width, szDeltaPixel.Height));
            return new Size(pRatio.X, pRatio.Y);
        }
        #endregion
    }
}
