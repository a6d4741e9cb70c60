/*
 * Wraps a DorlaZa slide object so that it works through SlideBaseClass, serving tiles, thumbnails,
 * marks and stored common info to a WPF viewer. OpenSlide opens the file and, for fluorescent
 * slides, builds one colour lookup table per channel. GetSliceInfo then fills the inherited ROI,
 * level and pixel-size fields, and every tile method reads those ROI fields. GetTileImage shifts
 * ROI-relative tile indices to whole-slide ones and fetches the tile, building levels 10 and 11
 * from level-9 tiles. For fluorescent slides it colours and sums each visible channel, applies any
 * colour adjustments, and returns a frozen BitmapImage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuavaRio;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using Newtonsoft.Json;

namespace SliceInterface
{
    /// <summary>
    /// One set of display adjustments, with the same fields as the adjustment parameters of
    /// ChangeImage and GetTileImage.
    /// </summary>
    public class ColorScheme
    {
        public int iLight;

        public int iContrast;

        public float fGamma;

        public int iRed;

        public int iGreen;

        public int iBlue;

        public bool bGrayscale;//灰度化用
        public bool bNegative;//负片用
    }

    /// <summary>
    /// Pairs a channel number with its display settings and the 256-entry BGR lookup table that
    /// GetFluorescentTable builds from them.
    /// </summary>
    public class FluorescentTableInfo
    {
        public int iChannel;//通道标识
        public FluorescenceInfo fluorescenceInfo;//荧光通道信息
        public Mat m_matColorTable;//根据fluorescenceInfo生成的颜色查找表
    }

    /// <summary>
    /// Implements the slide interface on top of DorlaZa. Tile coordinates passed in are relative to
    /// the ROI and are shifted into whole-slide tile indices here.
    /// </summary>
    public class ZYPSlice:SlideBaseClass
    {
        /// <summary>
        /// Every slide operation goes through this one instance, so OpenSlide must succeed before
        /// tiles, thumbnails or marks are requested.
        /// </summary>
        private DorlaZa ZYSlide = new DorlaZa();
        /// <summary>
        /// Set only after OpenSlice succeeds, and used by Rename to find the file's folder.
        /// </summary>
        public string strSlidePath { get; set; }
        /// <summary>
        /// 获取玻片缩略图
        /// </summary>
        /// <param name="strSlicePath">玻片路径</param>
        /// <returns>数据流</returns>
        public MemoryStream GetThumbnail(string strSlicePath)
        {
            // Any exception from the reader is turned into a null return, so callers must check
            // for null.
            try
            {
                return ZYSlide.GetThumbnail(strSlicePath);
            }
            catch 
            {
                return null;
            }
        }

        /// <summary>
        /// 获取标记信息缩略图
        /// </summary>
        /// <param name="msMainSlideThumbnail"></param>
        /// <returns></returns>
        public System.Drawing.Image GetROIThumbnail(MemoryStream msMainSlideThumbnail)
        {
            // The ROI fields must already be set by GetSliceInfo, or the crop uses whatever values
            // they still hold.
            System.Drawing.Image image = System.Drawing.Image.FromStream(msMainSlideThumbnail);
            Rectangle RectangleCloneArea = new Rectangle(iROITopLeftX, iROITopLeftY, iROIWidth, iROIHeight);
            // Clone copies the ROI pixels into a new bitmap, which is why the source image can be
            // disposed straight after.
            Bitmap CloneBitmap = ((Bitmap)image).Clone(RectangleCloneArea, PixelFormat.Undefined);
            image.Dispose();
            return CloneBitmap;
        }

        /// <summary>
        /// 打开玻片
        /// </summary>
        /// <param name="strSlicePath">玻片路径</param>
        /// <returns>成功返回 true 失败返回 false</returns>
        public override bool OpenSlide(string strSlicePath)
        {
            // Any exception from opening or from building the fluorescence tables makes this
            // return false. GetSliceInfo is not called here, so the caller must call it
            // afterwards.
            bool bIsOK = true;
            try
            {
                ZYSlide.OpenSlice(strSlicePath);
                strSlidePath = strSlicePath;
                // Channel tables are built only for fluorescent slides, and GetTileImage takes its
                // fluorescent path only when listFluorescentInfo has entries.
                if (ZYSlide.FluorescenceNum != 0)
                {
                    GetFluorescentTableList();
                }
            }
            catch (Exception ex)
            {
                bIsOK = false;
            }
            return bIsOK;
        }

        

        /// <summary>
        /// 获取玻片扫描信息
        /// </summary>
        public override void GetSliceInfo()
        {
            // An exception stops the assignments at the point where it happens, and the fields
            // after that point keep their earlier values.
            try
            {
                Rectangle rect = ZYSlide.GetThumbnailROI();

                iROITopLeftX = rect.Left;
                iROITopLeftY = rect.Top;
                iROIWidth = rect.Width;
                iROIHeight = rect.Height;


                // The level count is the base-2 logarithm of the larger scaled side, rounded up.
                // For example, an ROI width of 100 gives 100*256*2 = 51200, log2 is about 15.64,
                // and the level is 16.
                int iWidth = iROIWidth * 256 * 2;
                int iHeight = iROIHeight * 256 * 2;
                int iLevelWidth = (int)Math.Ceiling(Math.Log(iWidth, 2.0f));
                int iLevelHeight = (int)Math.Ceiling(Math.Log(iHeight, 2.0f));
                iMaxLevel = iLevelHeight > iLevelWidth ? iLevelHeight : iLevelWidth;
                
                dSizePerPixel = ZYSlide.dMicronPixel();
                // For example, a size per pixel of 0.25 gives a maximum zoom of 10 / 0.25 = 40.
                dMaxActualZoom = 10 / dSizePerPixel;
                iScanMode = ZYSlide.ScanMode;
                iFlatNum = ZYSlide.FlatNum;
            }
            catch 
            {

            }
        }

        /// <summary>
        /// 获取标签
        /// </summary>
        /// <returns></returns>
        public override MemoryStream GetLabel(string strPath)
        {
            return ZYSlide.GetBarcode(strPath);
        }

        /// <summary>
        /// 获取物镜倍率
        /// </summary>
        /// <returns>倍率</returns>
        public override double GetObjectiveMagnification()
        {
            // Always returns 20, whatever slide is open.
            return 20;
        }

        /// <summary>
        /// Holds only the channels currently shown. After ChangeChannel removes and re-adds an
        /// entry, list positions no longer match channel numbers, so iChannel is what gets passed
        /// to the reader.
        /// </summary>
        public List<FluorescentTableInfo> listFluorescentInfo = new List<FluorescentTableInfo>();//荧光信息数组 下标为通道号
        /// <summary>
        /// Holds every channel of the slide, whether shown or not, in channel order.
        /// </summary>
        public List<FluorescentTableInfo> listAllFluorescentInfo = new List<FluorescentTableInfo>();//荧光信息数组

        public void GetFluorescentTableList()
        {
            // Saved common info whose data type equals a channel name overrides the scanner's
            // settings for that channel, and is read from its JSON data value.
            List<CommonInfo> commonList= GetCommonInfoList();
            // Both lists are cleared, so a reopen, for example after a rename, keeps no stale
            // channels.
            listFluorescentInfo.Clear();
            listAllFluorescentInfo.Clear();
            // Both lists receive the same FluorescentTableInfo objects, so a channel hidden by
            // ChangeChannel can be added back as the same instance.
            List<FluorescenceInfo> listFluorescenceInfo = ZYSlide.FluorescenceList;
            for (int i = 0; i < listFluorescenceInfo.Count; i++)
            {
                FluorescentTableInfo fluorescentTableInfo = new FluorescentTableInfo();
                // The channel number is the position in the reader's fluorescence list, and it is
                // this number that tile requests use.
                fluorescentTableInfo.iChannel = i;
                CommonInfo commonInfo = commonList.Find(item => item.strDataType.Equals(listFluorescenceInfo[i].strName));
                if (commonInfo != null)
                {
                    fluorescentTableInfo.fluorescenceInfo = JsonConvert.DeserializeObject<FluorescenceInfo>(commonInfo.strDataValue);
                }
                else
                {
                    fluorescentTableInfo.fluorescenceInfo = listFluorescenceInfo[i];
                }
                fluorescentTableInfo.m_matColorTable = GetFluorescentTable(fluorescentTableInfo.fluorescenceInfo);
                listFluorescentInfo.Add(fluorescentTableInfo);
                listAllFluorescentInfo.Add(fluorescentTableInfo);
            }
        }

        /// <summary>
        /// Toggles one channel: if it is shown it is removed, otherwise it is appended. The loop
        /// body runs at most once, and nothing happens when listAllFluorescentInfo is empty.
        /// </summary>
        public void ChangeChannel(FluorescentTableInfo ftInfo)
        {
            for (int i = 0; i < listAllFluorescentInfo.Count; i++)
            {
                if (listFluorescentInfo.IndexOf(ftInfo) != -1)
                {
                    listFluorescentInfo.Remove(ftInfo);
                }
                else
                {
                    listFluorescentInfo.Add(ftInfo);
                }
                break;
            }
        }

        /// <summary>
        /// 获取图片切片
        /// </summary>
        /// <param name="iLevel">放大倍数</param>
        /// <param name="iFlat">层号</param>
        /// <param name="iX">横向ID</param>
        /// <param name="iY">纵向ID</param>
        /// <param name="iLight">亮度 -255~255</param>
        /// <param name="iContrast">对比度 -200~200</param>
        /// <param name="fGamma">伽马</param>
        /// <param name="iRed">红色偏移 -255~255</param>
        /// <param name="iGreen">绿色偏移 -255~255</param>
        /// <param name="iBlue">蓝色偏移 -255~255</param>
        /// <param name="bGrayscale">灰度化</param>
        /// <param name="bNegative">负片</param>
        /// <returns>图片切片</returns>
        public override BitmapImage GetTileImage(int iLevel, int iFlat, int iX, int iY, int iLight, int iContrast, float fGamma, int iRed, int iGreen, int iBlue, bool bGrayscale, bool bNegative)
        {
            // The ROI's top-left offset is divided by 2^(level-1) and truncated, then added to the
            // requested indices. For example, an ROI x of 40 at level 3 gives 40/4 = 10, so tile 2
            // becomes whole-slide tile 12.
            Int32 iBigROIX = iROITopLeftX;
            Int32 iBigROIY = iROITopLeftY;
            iBigROIX = (int)(iBigROIX / Math.Pow(2, iLevel - 1));
            iBigROIY = (int)(iBigROIY / Math.Pow(2, iLevel - 1));
            iX = iBigROIX + iX;
            iY = iBigROIY + iY;
            MemoryStream msTile;
            // For fluorescent slides, each shown channel is read separately, coloured through its
            // own table, and then summed into one image.
            if (listFluorescentInfo.Count != 0)
            {
                List<Mat> listTileMat = new List<Mat>();
                for (int n = 0; n < listFluorescentInfo.Count; n++)
                {
                    MemoryStream msTile0 = null;
                    // Levels 10 and 11 are never read directly. Each of their tiles is put
                    // together from level-9 tiles.
                    if (iLevel > 9 && iLevel < 12)//10,11级图合并
                    {
                        msTile0 = MergeSmallTile(listFluorescentInfo[n].iChannel, iLevel, iFlat, iX, iY);
                    }
                    else
                    {
                        msTile0 = ZYSlide.GetTileMS(listFluorescentInfo[n].iChannel, iLevel, iFlat, iX, iY);
                    }
                    Mat matImg = DrawColor(msTile0, listFluorescentInfo[n].m_matColorTable, iLevel, iX, iY);
                    listTileMat.Add(matImg);
                }
                msTile = MergeImg(listTileMat);
            }
            else
            {
                if (iLevel > 9 && iLevel < 12)//10,11级图合并
                {
                    msTile = MergeSmallTile(iLevel, iFlat, iX, iY);
                }
                else
                {
                    msTile = ZYSlide.GetTileMS(iLevel, iFlat, iX, iY);
                }
            }
            
            // Neutral settings are 0 offsets, 0 contrast and gamma 1.
            if ((iRed != 0 || iGreen != 0 || iBlue != 0 || iLight != 0 || iContrast != 0||fGamma!=1) || bGrayscale || bNegative)
            {
                msTile = ChangeImage(msTile,iLight,iContrast,fGamma,iRed,iGreen,iBlue,bGrayscale,bNegative);
            }

            // The stream is handed to the image rather than disposed here. Freeze makes the result
            // read-only so it can be used from other threads.
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            bi.CacheOption = BitmapCacheOption.None;
            bi.StreamSource = msTile;
            bi.EndInit();
            bi.Freeze();

            return bi;
        }

        /// <summary>
        /// 合并9级图
        /// </summary>
        /// <param name="iLevel">永远是10或11</param>
        /// <param name="iFlat"></param>
        /// <param name="iX"></param>
        /// <param name="iY"></param>
        private MemoryStream MergeSmallTile(int iChannel,int iLevel,int iFlat, int iX, int iY)
        {
            // Each tile at this level spans 2^(level-9) level-9 tiles per side. Level 10 uses a
            // 2×2 mosaic on a 512-pixel canvas, and level 11 uses 4×4 tiles on a 1024-pixel
            // canvas.
            int realcount = (int)Math.Pow(2, iLevel-9);
            int imgsize = 256 * realcount;
            Bitmap bmap = new Bitmap(imgsize, imgsize);
            Graphics g = Graphics.FromImage(bmap);
            for (int x = 0; x < realcount; x++)
            {
                for (int y = 0; y < realcount; y++)
                {
                    // The level-9 indices are the tile's own indices times the span plus the
                    // offset inside it. For example, level-10 tile (5,3) reads level-9 tiles 10–11
                    // by 6–7.
                    System.Drawing.Image imgTile = ZYSlide.GetTileImage(iChannel, 9, iFlat, iX * realcount + x, iY * realcount + y);
                    Bitmap bitmap = new Bitmap(imgTile);
                    Rectangle destRect = new Rectangle(x * 256, y * 256, 256, 256);
                    Rectangle rootRect = new Rectangle(0, 0, 256, 256);
                    g.DrawImage(bitmap, destRect, rootRect, GraphicsUnit.Pixel);
                    bitmap.Dispose();
                    imgTile.Dispose();
                }
            }
            g.Dispose();
            // The whole mosaic is scaled down into a single 256×256 tile, so the result is the
            // same size as a tile read directly.
            Bitmap bitmap2 = new Bitmap(256,256); ;
            Graphics g2 = Graphics.FromImage(bitmap2);
            Rectangle rootRect2 = new Rectangle(0,0, imgsize, imgsize);
            Rectangle destRect2 = new Rectangle(0, 0, 256, 256);
            g2.DrawImage(bmap, destRect2, rootRect2, GraphicsUnit.Pixel);
            bmap.Dispose();
            g2.Dispose();
            MemoryStream msTemp = new MemoryStream();
            bitmap2.Save(msTemp, System.Drawing.Imaging.ImageFormat.Png);
            bitmap2.Dispose();
            // The position is reset so that readers decode the PNG from its start.
            msTemp.Position = 0;
            return msTemp;
        }

        /// <summary>
        /// 合并9级图
        /// </summary>
        /// <param name="iLevel">永远是10或11</param>
        /// <param name="iFlat"></param>
        /// <param name="iX"></param>
        /// <param name="iY"></param>
        private MemoryStream MergeSmallTile(int iLevel, int iFlat, int iX, int iY)
        {
            // This matches the channel overload, but for slides without fluorescent channels,
            // using the reader's channel-less tile call.
            int realcount = (int)Math.Pow(2, iLevel - 9);
            int imgsize = 256 * realcount;
            Bitmap bmap = new Bitmap(imgsize, imgsize);
            Graphics g = Graphics.FromImage(bmap);
            for (int x = 0; x < realcount; x++)
            {
                for (int y = 0; y < realcount; y++)
                {
                    System.Drawing.Image imgTile = ZYSlide.GetTileImage(9, iFlat, iX * realcount + x, iY * realcount + y);
                    Bitmap bitmap = new Bitmap(imgTile);
                    Rectangle destRect = new Rectangle(x * 256, y * 256, 256, 256);
                    Rectangle rootRect = new Rectangle(0, 0, 256, 256);
                    g.DrawImage(bitmap, destRect, rootRect, GraphicsUnit.Pixel);
                    bitmap.Dispose();
                    imgTile.Dispose();
                }
            }
            g.Dispose();
            Bitmap bitmap2 = new Bitmap(256, 256); ;
            Graphics g2 = Graphics.FromImage(bitmap2);
            Rectangle rootRect2 = new Rectangle(0, 0, imgsize, imgsize);
            Rectangle destRect2 = new Rectangle(0, 0, 256, 256);
            g2.DrawImage(bmap, destRect2, rootRect2, GraphicsUnit.Pixel);
            bmap.Dispose();
            g2.Dispose();
            MemoryStream msTemp = new MemoryStream();
            bitmap2.Save(msTemp, System.Drawing.Imaging.ImageFormat.Png);
            bitmap2.Dispose();
            msTemp.Position = 0;
            return msTemp;
        }

        /// <summary>
        /// The caller only passes a list that has at least one entry. Adding 8-bit OpenCV matrices
        /// saturates at 255, so overlapping bright channels clip instead of wrapping around.
        /// </summary>
        private MemoryStream MergeImg(List<Mat> listMS)
        {
            // With a single channel, matSum is the input itself; Clone keeps the encoded output
            // independent of it. A channel that gave an empty Mat is left out of the sum.
            Mat matSum = listMS[0];
            for (int i = 1; i < listMS.Count; i++)
            {
                if (matSum.Empty())
                {
                    matSum = listMS[i];
                }
                else if (!listMS[i].Empty())
                {
                    matSum = matSum + listMS[i];
                }
            }
            MemoryStream msTemp = matSum.Clone().ToMemoryStream();
            return msTemp;
        }


        /// <summary>
        /// Returns an empty Mat when the tile cannot be decoded or the table is empty, and MergeImg
        /// then skips that channel.
        /// </summary>
        private Mat DrawColor(MemoryStream msTileStream,Mat m_matColorTable, int iLevel, int iX, int iY)
        {
            Mat matResult = new Mat();
            Mat src = Mat.FromStream(msTileStream, ImreadModes.AnyColor);

            if (!src.Empty() && !m_matColorTable.Empty())
            {
                // Each 8-bit value is replaced by the table entry at that index. This turns grey
                // intensity into the channel's colour ramp.
                Cv2.LUT(src, m_matColorTable, matResult);

            }
            
            return matResult;
        }


        /// <summary>
        /// 调整亮度、对比度、伽马、颜色偏移，并可灰度化或负片
        /// </summary>
        /// <param name="msTileStream"></param>
        /// <param name="iLight"></param>
        /// <param name="iContrast"></param>
        /// <param name="fGamma"></param>
        /// <param name="iRgbR"></param>
        /// <param name="iRgbG"></param>
        /// <param name="iRgbB"></param>
        /// <param name="bGrayscale"></param>
        /// <param name="bNegative"></param>
        /// <returns></returns>
        public static MemoryStream ChangeImage(MemoryStream msTileStream, int iLight, int iContrast, float fGamma, int iRgbR, int iRgbG, int iRgbB, bool bGrayscale, bool bNegative)
        {
                // The input is decoded as 3-channel BGR, so the offsets below line up with
                // channels 0=blue, 1=green and 2=red.
                Mat image = Mat.FromStream(msTileStream, ImreadModes.Color);


                #region 饱和度等计算过程
                Mat[] bgr;
                //分离颜色空间
                Cv2.Split(image, out bgr);
                //计算单通道R*A+B: contrast -200~200 gives a gain of 0~2, contrast 0 a gain of 1
                bgr[0] = (bgr[0] + new Scalar(iRgbB)) * (1 + iContrast / 200.0) + new Scalar(iLight);
                bgr[1] = (bgr[1] + new Scalar(iRgbG)) * (1 + iContrast / 200.0) + new Scalar(iLight);
                bgr[2] = (bgr[2] + new Scalar(iRgbR)) * (1 + iContrast / 200.0) + new Scalar(iLight);
                //负片功能
                if (bNegative)
                {
                    // The negative is taken after the offsets and contrast, so it inverts the
                    // image that has already been adjusted.
                    bgr[0] = new Scalar(255) - bgr[0];
                    bgr[1] = new Scalar(255) - bgr[1];
                    bgr[2] = new Scalar(255) - bgr[2];
                }
                Cv2.Merge(bgr, image);
                #endregion finish.


                #region Gamma变换
                // The slider value is mirrored around 1, so 1 stays neutral and values above 1
                // brighten. For example, 1.5 becomes an exponent of 0.5, and pixel 64 maps to
                // about 128.
                fGamma = 2 - fGamma;
                Mat newImage = new Mat();

                if (fGamma != 1.0)
                {
                    // The image is scaled to 0–1 so that the power keeps values in range before
                    // they are scaled back to 8 bits.
                    image.ConvertTo(newImage, MatType.CV_64F, 1.0 / 255);
                    Cv2.Pow(newImage, fGamma, newImage);
                    newImage.ConvertTo(image, MatType.CV_8UC3, 255);
                }

                #endregion finish


                #region 灰度化并保存
                Mat matGray = new Mat();
                MemoryStream ms;
                if (bGrayscale)
                {
                    // Grayscale is applied last, so the output has a single channel while the
                    // other branch stays BGR.
                    Cv2.CvtColor(image, matGray, ColorConversionCodes.BGR2GRAY);
                    ms = matGray.Clone().ToMemoryStream();
                }
                else
                {
                    ms = image.Clone().ToMemoryStream();
                }
                #endregion


                return ms;
            }

        /// <summary>
        /// Uses the same ROI offset shift as GetTileImage, but with no fluorescent colouring, no
        /// adjustments and no level-10/11 merging. The returned Image decodes from the tile stream.
        /// </summary>
        public System.Drawing.Image GetTileImageForExport(int iLevel, int iFlat, int iX, int iY)
        {
            Int32 iBigROIX = iROITopLeftX;
            Int32 iBigROIY = iROITopLeftY;
            iBigROIX = (int)(iBigROIX / Math.Pow(2, iLevel - 1));
            iBigROIY = (int)(iBigROIY / Math.Pow(2, iLevel - 1));
            iX = iBigROIX + iX;
            iY = iBigROIY + iY;
            MemoryStream msTile = ZYSlide.GetTileMS(iLevel, iFlat, iX, iY);
            System.Drawing.Image image = System.Drawing.Image.FromStream(msTile);
            return image;
        }

        /// <summary>
        /// 获取图片切片 无层
        /// </summary>
        /// <param name="iLevel">放大倍数</param>
		/// <param name="iX">横向ID</param>
		/// <param name="iY">纵向ID</param>
        /// <param name="iLight">亮度 -255~255</param>
		/// <param name="iContrast">对比度 -200~200</param>
        /// <param name="fGamma">伽马</param>
		/// <param name="iRed">红色偏移 -255~255</param>
		/// <param name="iGreen">绿色偏移 -255~255</param>
		/// <param name="iBlue">蓝色偏移 -255~255</param>
		/// <param name="bGrayscale">灰度化</param>
        /// <param name="bNegative">负片</param>
        /// <returns>图片切片</returns>
        public override BitmapImage GetTileImage(int iLevel, int iX, int iY, int iLight, int iContrast, float fGamma, int iRed, int iGreen, int iBlue, bool bGrayscale, bool bNegative)
        {
            Int32 iBigROIX = iROITopLeftX;
            Int32 iBigROIY = iROITopLeftY;
            iBigROIX = (int)(iBigROIX / Math.Pow(2, iLevel - 1));
            iBigROIY = (int)(iBigROIY / Math.Pow(2, iLevel - 1));
            iX = iBigROIX + iX;
            iY = iBigROIY + iY;
            // Uses the reader's call without a layer, and takes no fluorescent path and no
            // level-10/11 merging, unlike the layered overload.
            MemoryStream msTile = ZYSlide.GetTileMS(iLevel, iX, iY);
            if ((iRed != 0 || iGreen != 0 || iBlue != 0 || iLight != 0 || iContrast != 0 || fGamma != 1) || bGrayscale || bNegative)
            {
                msTile = ChangeImage(msTile, iLight, iContrast, fGamma, iRed, iGreen, iBlue, bGrayscale, bNegative);
            }

            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            bi.CacheOption = BitmapCacheOption.None;
            bi.StreamSource = msTile;
            bi.EndInit();
            bi.Freeze();

            return bi;

        }

        /// <summary>
        /// 获取缩略图 type 1 全图 type 2 ROI
        /// </summary>
        /// <returns></returns>
        public override System.Drawing.Image GetThumbnailROI(int iType)
        {
            System.Drawing.Image outImg = null;
            // This reads the opened slide's thumbnail, unlike GetThumbnail, which takes a path.
            MemoryStream msThumbnail = ZYSlide.GetThumbnail();
            System.Drawing.Image image = System.Drawing.Image.FromStream(msThumbnail);
            // An iType other than 1 or 2 returns null.
            if (iType == 1)
            {
                outImg = image;
            }
            if (iType == 2)
            {
                // Type 2 crops to the bounding box of non-white pixels. The out variables are
                // locals that hide the class's ROI fields, so those fields are not changed.
                GetROIMap((Bitmap)image, out int iROITopleftX, out int iROITopleftY, out int iROIWidth, out int iROIHeight, 2);
                Bitmap bmpROI = new Bitmap(iROIWidth, iROIHeight);
                Rectangle srcRect = new Rectangle(iROITopleftX, iROITopleftY, iROIWidth, iROIHeight);    // 图像上的选择区
                Rectangle destRect = new Rectangle(0, 0, iROIWidth, iROIHeight);   // 选择区在图层上的位置（默认图片左上角是（0，0）
                Graphics g = Graphics.FromImage(bmpROI);
                g.DrawImage(image, destRect, srcRect, GraphicsUnit.Pixel);
                g.Dispose();
                image.Dispose();
                outImg = bmpROI;
            }
            return outImg;
        }

        /// <summary>
        /// 关闭玻片
        /// </summary>
        /// <returns>成功返回 true 失败返回 false</returns>
        public override bool CloseSlide()
        {
            bool bIsOK = false;

            if (ZYSlide.CloseSlice())
            {
                // Only the scan mode is reset. The ROI fields, the path and the fluorescence lists
                // keep their values.
                iScanMode = 0;
                bIsOK = true;
            }

            return bIsOK;
        }

        /// <summary>
        /// 添加标签
        /// </summary>
        /// <param name="strInfo"></param>
        /// <returns></returns>
        public string SaveMarkInfo(string strName, string strShape, string strDescription, string strMarkInfo)
        {
            // This and the following mark and common-info methods pass their arguments straight to
            // the reader and return its result unchanged.
            return ZYSlide.SaveMarkInfo(strName, strShape, strDescription, strMarkInfo);
        }

        /// <summary>
        /// 获取标签
        /// </summary>
        /// <param name="strInfo"></param>
        /// <returns></returns>
        public List<MarkInfo> GetMark()
        {

            return ZYSlide.GetMark();

        }

        /// <summary>
        /// 修改标签
        /// </summary>
        /// <param name="strMarkId"></param>
        /// <param name="strName"></param>
        /// <param name="strShape"></param>
        /// <param name="strDescription"></param>
        /// <param name="strMarkInfo"></param>
        /// <returns></returns>
        public int ModifyMarkInfo(string strMarkId, string strName, string strShape, string strDescription, string strMarkInfo)
        {
            return ZYSlide.ModifyMarkInfo(strMarkId, strName, strShape, strDescription, strMarkInfo);
        }

        /// <summary>
        /// 删除标签
        /// </summary>
        /// <param name="strMarkId"></param>
        /// <returns></returns>
        public int DeleteMarkInfo(string strMarkId)
        {
            return ZYSlide.DeleteMarkInfo(strMarkId);
        }
        /// <summary>
        /// 获取视图信息
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetAllViewInfo()
        {
            return ZYSlide.GetAllViewInfo();
        }

        /// <summary>
        /// 获取图片大小
        /// </summary>
        /// <returns></returns>
        public System.Drawing.Size GetViewSize()
        {
            return ZYSlide.GetViewSize();
        }

        /// <summary>
        /// 获取扫描信息
        /// </summary>
        /// <returns></returns>
        public string GetSlideScanInfo()
        {
            return ZYSlide.GetSliceInfo();
        }

        /// <summary>
        /// 创建通用信息
        /// </summary>
        /// <param name="strCommonName"></param>
        /// <param name="strDataType"></param>
        /// <param name="strDataValue"></param>
        /// <returns></returns>
        public string CreateCommonInfo(string strCommonName, string strDataType, string strDataValue)
        {
            return ZYSlide.CreateCommonInfo(strCommonName, strDataType, strDataValue);
        }

        /// <summary>
        /// 删除通用信息
        /// </summary>
        /// <param name="strCommonId"></param>
        /// <returns></returns>
        public int DeleteCommonInfo(string strCommonId)
        {
            return ZYSlide.DeleteCommonInfo(strCommonId);
        }

        /// <summary>
        /// 修改通用信息
        /// </summary>
        /// <param name="strCommonId"></param>
        /// <param name="strCommonName"></param>
        /// <param name="strDataType"></param>
        /// <param name="strDataValue"></param>
        /// <returns></returns>
        public int ModifyCommonInfo(string strCommonId, string strCommonName, string strDataType, string strDataValue)
        {
            return ZYSlide.ModifyCommonInfo(strCommonId, strCommonName, strDataType, strDataValue);
        }

        /// <summary>
        /// 获取原始预览图
        /// </summary>
        /// <returns></returns>
        public Bitmap GetOriginalPreview()
        {
            return ZYSlide.GetOriginalPreview();
        }

        /// <summary>
        /// 获取图像处理信息
        /// </summary>
        public List<CommonInfo> GetCommonInfoList()
        {
            // GetFluorescentTableList looks up channel overrides in this list by matching each
            // entry's data type against the channel name.
            return ZYSlide.GetCommonInfoList();
        }

        /// <summary>
        /// 根据扫描信息手动生成颜色查找表
        /// </summary>
        /// <param name="fluorescenceInfo"></param>
        /// <returns></returns>
        public Mat GetFluorescentTable(FluorescenceInfo fluorescenceInfo)
        {
            // 256 entries of 3 bytes each, stored in blue, green, red order to match OpenCV
            // channel order.
            byte[] data = new byte[768];
            int iGrayInterval = fluorescenceInfo.iGrayMax - fluorescenceInfo.iGrayMin;
            //计算单位灰度颜色
            double unitGrayRed = fluorescenceInfo.iRed == 0 ? 0 : Math.Round((double)fluorescenceInfo.iRed / (double)iGrayInterval, 2);
            double unitGrayGreen = fluorescenceInfo.iGreen == 0 ? 0 : Math.Round((double)fluorescenceInfo.iGreen / (double)iGrayInterval, 2);
            double unitGrayBlue = fluorescenceInfo.iBlue == 0 ? 0 : Math.Round((double)fluorescenceInfo.iBlue / (double)iGrayInterval, 2);
            //计算灰度阈值后的颜色
            for (int n = 0; n < 256; n++)
            {
                if (n >= 0 && n < fluorescenceInfo.iGrayMin)//在设置的灰度阈值外的像素置为0
                {
                    data[n * 3] = 0;
                    data[n * 3 + 1] = 0;
                    data[n * 3 + 2] = 0;
                }
                else if (n >= fluorescenceInfo.iGrayMin && n < fluorescenceInfo.iGrayMax)//在灰度阈值内的像素
                {
                    // The colour ramps linearly from 0 at the minimum. In the example above, grey
                    // level 70 gives red (70-20)*2.0 = 100.
                    double iR = unitGrayRed * (n - fluorescenceInfo.iGrayMin);
                    double iG = unitGrayGreen * (n - fluorescenceInfo.iGrayMin);
                    double iB = unitGrayBlue * (n - fluorescenceInfo.iGrayMin);
                    data[n * 3] = (byte)iB;
                    data[n * 3 + 1] = (byte)iG;
                    data[n * 3 + 2] = (byte)iR;
                }
                else//灰度阈值之外的像素
                {
                    // Grey levels at or above the maximum take the channel's full colour.
                    data[n * 3] = (byte)fluorescenceInfo.iBlue;
                    data[n * 3 + 1] = (byte)fluorescenceInfo.iGreen;
                    data[n * 3 + 2] = (byte)fluorescenceInfo.iRed;
                }
            }
            // A 1×256 three-channel table, which is the shape that Cv2.LUT in DrawColor uses.
            return Mat.FromPixelData(1, 256, MatType.CV_8UC3, data);
        }

        /// <summary>
        /// 重命名本地文件
        /// </summary>
        /// <param name="strFileName"></param>
        public int Rename(string strFileName)
        {
            try
            {
                //获取文件所在目录
                int iPos = strSlidePath.LastIndexOf("\\");
                // The folder is everything before the last backslash. A path with no backslash
                // makes Substring throw, and the method then returns 2.
                string strFolderPath = strSlidePath.Substring(0, iPos);
                // The new name always gets the .zyp extension, in the same folder.
                string strNewPath = strFolderPath + "\\" + strFileName + ".zyp";
                //如果文件已存在  返回1
                if (File.Exists(strNewPath))
                {
                    return 1;
                }
                // The slide is closed before the move and reopened at the new path. GetSliceInfo
                // is not rerun, so the ROI fields keep their earlier values.
                CloseSlide();
                File.Move(strSlidePath, strNewPath);
                OpenSlide(strNewPath);
                // Returns 0 on success, 1 if the target name exists, and 2 if any step throws. A
                // failure after CloseSlide can leave the slide closed.
                return 0;
            }
            catch (Exception ex)
            {
                //返回2
                return 2;
            }
        }
    }
}
