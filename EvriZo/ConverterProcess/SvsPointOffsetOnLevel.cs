/*
 * Derives per-level pixel offsets from a slice's ROI top-left corner, relative to the maximum
 * level. After construction, getOffsetPoint must be called; it fills xOffset and yOffset using
 * getXOffset and getYOffset.
 */
using System;
using SliceInterface;

namespace EvriZo.ConverterProcess
{
    class SvsPointOffsetOnLevel
    {
        public int xOffset { get; set; }
        public int yOffset { get; set; }
        public int iInterfaceLevel { get; set; }
        public ZYPSlice zsSlide { get; set; }
        public int iDefaultAngle { get; set; }
        public int iMaxLevel { get; set; }

        private int iRatio;
        public SvsPointOffsetOnLevel(int iInterfaceLevel, ZYPSlice zsSlide, int iMaxLevel)
        {
            this.iInterfaceLevel = iInterfaceLevel;
            this.zsSlide = zsSlide;
            this.iMaxLevel = iMaxLevel;
            // Scale factor 2^level, used both to scale up the current level's offset and to divide
            // the difference back down.
            this.iRatio = (int)Math.Pow(2, iInterfaceLevel);

        }
        public void getOffsetPoint()
        {
            //形如ZYPSlide.GetTile(2, 23, 10, 512, 512, 0)的接口，实际读取的像素格局步伐为2*2=4
            int iRatioMax = (int)Math.Pow(2, iMaxLevel);
            int maxX = iRatioMax * getXOffset(iMaxLevel);
            int maxY = iRatioMax * getYOffset(iMaxLevel);

            int currentX = iRatio * getXOffset(iInterfaceLevel);
            int currentY = iRatio * getYOffset(iInterfaceLevel);

            // Example with X=3, max level 3 and level 2: maxX=8*192=1536 and currentX=4*128=512,
            // so xOffset=(1536-512)/4=256; the integer division truncates toward zero.
            xOffset = (maxX - currentX) / iRatio;
            yOffset = (maxY - currentY) / iRatio;
        }
        public int getXOffset(int iInterfaceLevel)
        {
            //接口:ZYPSlide.GetTile(46, 181, 9, 1024, 1024, 0) 的层距，应该是 level*2，因为一次读取了8个像素，8=1x2x2x2整个像素格局为512的整数倍。
            //这是切图工具读取SVS统一按照256XMPP读取，不同的倍率读取的步伐不同造成的。如果统一按照256的步伐读取，那么offset就会为0.

            double xOffset= (zsSlide.iROITopLeftX / Math.Pow(2, iInterfaceLevel - 1));
            // Keeps only the fractional part of the scaled coordinate and maps it onto 0 to 255;
            // for example, X=3 at level 2 gives 1.5, so 128.
            xOffset = (xOffset - (int)xOffset) * 256;

            return (int)xOffset;
        }
        public int getYOffset(int iInterfaceLevel)
        {
            double yOffset= (zsSlide.iROITopLeftY / Math.Pow(2, iInterfaceLevel - 1));
            yOffset = (yOffset - (int)yOffset) * 256;
            return (int)yOffset;
        }


    }
}
