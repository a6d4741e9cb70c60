using System.IO;
using System.Windows.Media.Imaging;

namespace SliceInterface
{
    /// <summary>
    /// 玻片抽象类
    /// </summary>
    public abstract class SlideBaseClass
    {
        public int iFlatNum;
        public int iScanMode;
        public int iROITopLeftX;
        public int iROITopLeftY;
        public int iROIWidth;
        public int iROIHeight;
        public int iMaxLevel;
        public double dMaxActualZoom;
        public double dSizePerPixel;
        public string strLabelBase64;
        public double dObjectiveMagnification;

        /// <summary>
        /// 打开玻片
        /// </summary>
        /// <param name="strSlicePath">玻片路径</param>
        /// <returns>成功返回 true 失败返回 false</returns>
        public abstract bool OpenSlide(string strSlicePath);
        /// <summary>
        /// 关闭玻片
        /// </summary>
        /// <returns>成功返回 true 失败返回 false</returns>
        public abstract bool CloseSlide();
        /// <summary>
        /// 获取标签
        /// </summary>
        /// <returns></returns>
        public abstract MemoryStream GetLabel(string strPath);
        /// <summary>
        /// 获取玻片扫描信息
        /// </summary>
        public abstract void GetSliceInfo();
        /// <summary>
        /// 获取指定图片
        /// </summary>
		/// <param name="iLevel">放大倍数</param>
		/// <param name="iX">横向ID</param>
		/// <param name="iY">纵向ID</param>
        /// <param name="iLight">亮度 -255~255</param>
		/// <param name="iContrast">对比度 -200~200</param>
		/// <param name="iRed">红色偏移 -255~255</param>
		/// <param name="iGreen">绿色偏移 -255~255</param>
		/// <param name="iBlue">蓝色偏移 -255~255</param>
		/// <param name="bGrayscale">灰度化</param>
        /// <param name="bNegative">负片</param>
		public abstract BitmapImage GetTileImage(int iLevel, int iX, int iY, int iLight, int iContrast, float fGamma, int iRed, int iGreen, int iBlue, bool bGrayscale, bool bNegative);


        /// <summary>
        /// 获取指定图片
        /// </summary>
		/// <param name="iLevel">放大倍数</param>
		/// <param name="iFlat">层号</param>
		/// <param name="iX">横向ID</param>
		/// <param name="iY">纵向ID</param>
        /// <param name="iLight">亮度 -255~255</param>
		/// <param name="iContrast">对比度 -200~200</param>
		/// <param name="iRed">红色偏移 -255~255</param>
		/// <param name="iGreen">绿色偏移 -255~255</param>
		/// <param name="iBlue">蓝色偏移 -255~255</param>
		/// <param name="bGrayscale">灰度化</param>
        /// <param name="bNegative">负片</param>
		public abstract BitmapImage GetTileImage(int iLevel, int iFlat, int iX, int iY, int iLight, int iContrast, float fGamma, int iRed, int iGreen, int iBlue, bool bGrayscale, bool bNegative);
        /// <summary>
        /// 获取物镜倍率
        /// </summary>
        /// <returns>倍率</returns>
        public abstract double GetObjectiveMagnification();
        /// <summary>
        /// 获取小图
        /// </summary>
        /// <param name="iType">类型 1为全图 2为ROI</param>
        /// <returns>数据流</returns>
        public abstract System.Drawing.Image GetThumbnailROI(int iType);
        /// <summary>
        /// 将图转换为大图ROI图
        /// </summary>
        /// <param name="bmScanMap"></param>
        /// <param name="iROITopleftX"></param>
        /// <param name="iROITopleftY"></param>
        /// <param name="iROIWidth"></param>
        /// <param name="iROIHeight"></param>
        public void GetROIMap(System.Drawing.Bitmap bmScanMap, out int iROITopleftX, out int iROITopleftY, out int iROIWidth, out int iROIHeight, int iType)
        {
            // Start the bounds at the extremes so the first matching pixel sets all four; if no
            // pixel matches, the outputs keep these sentinels and the width and height come out as
            // MinValue minus MaxValue, which wraps.
            int iX0 = int.MaxValue;
            int iY0 = int.MaxValue;
            int iX1 = int.MinValue;
            int iY1 = int.MinValue;
            //遍历查找坐标点
            for (int x = 0; x < bmScanMap.Width; x++)
            {
                // Every pixel is read through GetPixel, so the cost grows with the full thumbnail
                // area on every call.
                for (int y = 0; y < bmScanMap.Height; y++)
                {
                    System.Drawing.Color col = bmScanMap.GetPixel(x, y);
                    byte r = col.R;
                    byte g = col.G;
                    byte b = col.B;


                    // Type 1 treats any non-black pixel as image content; type 2 treats any
                    // non-white pixel as content. Any other type matches nothing and returns the
                    // sentinel bounds.
                    if (iType == 1)
                    {
                        if (r > 0 || g > 0 || b > 0)//透明图为反色 找到不是黑色的即有图区域
                        {
                            if (x < iX0) iX0 = x;
                            if (y < iY0) iY0 = y;
                            if (x > iX1) iX1 = x;
                            if (y > iY1) iY1 = y;
                        }
                    }
                    if (iType == 2)
                    {
                        if (r < 255 || g < 255 || b < 255)//找到不是白色的即有图区域
                        {
                            if (x < iX0) iX0 = x;
                            if (y < iY0) iY0 = y;
                            if (x > iX1) iX1 = x;
                            if (y > iY1) iY1 = y;
                        }
                    }
                }
            }

            // Width and height count the extreme indices themselves, so a box spanning columns 3
            // to 7 reports a width of 5.
            iROITopleftX = iX0;
            iROITopleftY = iY0;
            iROIWidth = iX1 - iX0 + 1;
            iROIHeight = iY1 - iY0 + 1;
        }
    }
}
