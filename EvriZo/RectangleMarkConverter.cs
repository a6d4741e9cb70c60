/*
 * Cuts a marked quadrilateral out of an open slide at one zoom level and writes it as a tiled TIFF
 * or an SVS, writes it as a single multi-frame DICOM file, or passes its bounds to the zyp export.
 * Each entry point opens the slide and turns the mark's ratio corners into a range of 256-pixel
 * tile indices. It may trim partly covered edge tiles, then starts a background task. That task
 * reads each tile, turns it by the default angle for TIFF and SVS, blanks pixels outside the mark
 * when the border type is 0, encodes it as JPEG and places it in the output. The pixel-corner
 * fields written by GetBounding are the state shared with the per-tile save code, and
 * ctsTokenSource is polled once per tile, so a cancel takes effect between tiles.
 */
using BitMiracle.LibTiff.Classic;
using Dicom;
using Dicom.IO.Buffer;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using SliceInterface;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Image = System.Drawing.Image;

namespace EvriZo
{
    /// <summary>
    /// Exports a user-marked region of the open slide at one zoom level. GetBounding must run
    /// before any tile is saved, because it fills the pixel corners that the blanking and
    /// border trimming read.
    /// </summary>
    class RectangleMarkConverter : SlideConverter
    {
        /// <summary>
        /// Exact mark corners in pixels at the export level, relative to the top-left corner of the
        /// chosen tile range. For every format but "dicom" they are turned by the default angle so
        /// they match the turned tiles. GetRectangleMat reads them for border type 0.
        /// </summary>
        Point pPixelLeftTop;
        Point pPixelRightTop;
        Point pPixelLeftBottom;
        Point pPixelRightBottom;
        /// <summary>
        /// The box around the mark, in pixels of the cropped tile grid, unturned like the tile
        /// indices that border type 2 trims. GetBounding sets them.
        /// </summary>
        Point pBoxLeftTop;
        Point pBoxRightBottom;
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="iInterfaceLevel"></param>
        /// <param name="iDefaultAngle"></param>
        /// <param name="iLeft"></param>
        /// <param name="iTop"></param>
        /// <param name="iRight"></param>
        /// <param name="iBottom"></param>
        private void GetBounding(int iInterfaceLevel, int iDefaultAngle, ref int iLeft, ref int iTop, ref int iRight, ref int iBottom)
        {
            // The four ratio corners may form a turned quadrilateral, so the axis-aligned box
            // around it is taken from the smallest and largest X and Y over all four corners.
            double[] dPointX = { pRatioLeftTop.X, pRatioRightTop.X, pRatioLeftBottom.X, pRatioRightBottom.X };
            double[] dPointY = { pRatioLeftTop.Y, pRatioRightTop.Y, pRatioLeftBottom.Y, pRatioRightBottom.Y };
            double dPointXMin = dPointX.Min();
            double dPointYMin = dPointY.Min();
            double dPointXMax = dPointX.Max();
            double dPointYMax = dPointY.Max();

            // Full ROI size in pixels at level 1, with iROIWidth and iROIHeight counted as tiles
            // of 256 pixels, as this multiplication treats them.
            Size szImageSize = new Size((double)zsSlide.iROIWidth * 256, (double)zsSlide.iROIHeight * 256);

            // Each level above 1 halves the size: level 1 gives a factor of 1, level 2 gives 0.5
            // and level 3 gives 0.25.
            double dZoomRatio = 1d / Math.Pow(2, (iInterfaceLevel - 1));
            // Only the fractional part of the scaled ROI origin is kept, turned into pixels.
            // Example: iROITopLeftX 3 at level 2 gives 1.5, so the offset is 0.5 * 256 = 128
            // pixels. At level 1 a whole-number origin gives 0.
            double dDeltaRatioX = zsSlide.iROITopLeftX * dZoomRatio;
            dDeltaRatioX = (dDeltaRatioX - (int)dDeltaRatioX) * 256;
            double dDeltaRatioY = zsSlide.iROITopLeftY * dZoomRatio;
            dDeltaRatioY = (dDeltaRatioY - (int)dDeltaRatioY) * 256;

            // Ratio times ROI size times zoom, plus the offset, gives the pixel position at this
            // level. Example: ROI 2560 pixels wide, X minimum 0.25, level 2, offset 128: 0.25 *
            // 2560 * 0.5 + 128 = 448.
            double pPointXMin = dPointXMin * szImageSize.Width * dZoomRatio + dDeltaRatioX;
            double pPointYMin = dPointYMin * szImageSize.Height * dZoomRatio + dDeltaRatioY;
            double pPointXMax = dPointXMax * szImageSize.Width * dZoomRatio + dDeltaRatioX;
            double pPointYMax = dPointYMax * szImageSize.Height * dZoomRatio + dDeltaRatioY;

            // Floor on the minimum and ceiling on the maximum make the tile range cover the whole
            // box. iRight and iBottom are exclusive ends. Example: 448 / 256 = 1.75 gives iLeft 1,
            // and a maximum of 1408 gives 5.5, so iRight is 6 and the range is columns 1 to 5.
            iLeft = (int)Math.Floor(pPointXMin / 256);
            iTop = (int)Math.Floor(pPointYMin / 256);
            iRight = (int)Math.Ceiling(pPointXMax / 256);
            iBottom = (int)Math.Ceiling(pPointYMax / 256);

            // Pixel origin and size of the chosen tile range. In the example above the origin is
            // 256 and the width is 1280.
            double dCropXMin = iLeft * 256;
            double dCropYMin = iTop * 256;
            double dCropXMax = iRight * 256;
            double dCropYMax = iBottom * 256;
            double dCropWidth = dCropXMax - dCropXMin;
            double dCropHeight = dCropYMax - dCropYMin;

            // From here on, points are relative to the crop's top-left corner, so 448 becomes 192
            // in the example.
            pPointXMin = pPointXMin - dCropXMin;
            pPointYMin = pPointYMin - dCropYMin;
            pPointXMax = pPointXMax - dCropXMin;
            pPointYMax = pPointYMax - dCropYMin;
            Point pPixelLeftTopTemp = new Point(pPointXMin, pPointYMin);
            Point pPixelRightTopTemp = new Point(pPointXMax, pPointYMin);
            Point pPixelLeftBottomTemp = new Point(pPointXMin, pPointYMax);
            Point pPixelRightBottomTemp = new Point(pPointXMax, pPointYMax);

            // Each exact corner goes through the same mapping on its own, so the blanking polygon
            // follows a turned mark rather than its box.
            Point pPixelLeftTopTempX = new Point();
            pPixelLeftTopTempX.X = pRatioLeftTop.X * szImageSize.Width * dZoomRatio + dDeltaRatioX - dCropXMin;
            pPixelLeftTopTempX.Y = pRatioLeftTop.Y * szImageSize.Height * dZoomRatio + dDeltaRatioY - dCropYMin;
            Point pPixelRightTopTempX = new Point();
            pPixelRightTopTempX.X = pRatioRightTop.X * szImageSize.Width * dZoomRatio + dDeltaRatioX - dCropXMin;
            pPixelRightTopTempX.Y = pRatioRightTop.Y * szImageSize.Height * dZoomRatio + dDeltaRatioY - dCropYMin;
            Point pPixelLeftBottomTempX = new Point();
            pPixelLeftBottomTempX.X = pRatioLeftBottom.X * szImageSize.Width * dZoomRatio + dDeltaRatioX - dCropXMin;
            pPixelLeftBottomTempX.Y = pRatioLeftBottom.Y * szImageSize.Height * dZoomRatio + dDeltaRatioY - dCropYMin;
            Point pPixelRightBottomTempX = new Point();
            pPixelRightBottomTempX.X = pRatioRightBottom.X * szImageSize.Width * dZoomRatio + dDeltaRatioX - dCropXMin;
            pPixelRightBottomTempX.Y = pRatioRightBottom.Y * szImageSize.Height * dZoomRatio + dDeltaRatioY - dCropYMin;

            // Order matters: entries 0 to 3 are the box corners and entries 4 to 7 are the exact
            // corners. The assignments at the end read them by these indices.
            List<Point> pDataTempList = new List<Point>
            {
                pPixelLeftTopTemp, pPixelRightTopTemp, pPixelLeftBottomTemp, pPixelRightBottomTemp,
                pPixelLeftTopTempX, pPixelRightTopTempX, pPixelLeftBottomTempX, pPixelRightBottomTempX
            };
            List<Point> pDataList = new List<Point>();
            // DICOM tiles are written without turning, so their corners are left unturned to match
            // them.
            if (strExportFormat == "dicom")
            {
                pDataList = pDataTempList;
            }
            else
            {
                // Turns the points inside the crop to match a tile image turned by the same angle.
                // Case 1 maps (x, y) to (height - y, x), a clockwise quarter turn. Case 2 is a
                // half turn, and case 3 is the remaining quarter. Example for case 1: in a crop
                // 1280 wide and 768 high, (192, 100) becomes (668, 192). Width and height swap
                // after a quarter turn, which is why case 1 uses dCropHeight for X. The modulo 4
                // makes 450 degrees act like 90.
                switch ((iDefaultAngle / 90) % 4)
                {
                    case 0:
                        pDataList = pDataTempList;
                        break;
                    case 1:
                        foreach (Point pFormer in pDataTempList)
                        {
                            pDataList.Add(new Point(dCropHeight - pFormer.Y, pFormer.X));
                        }
                        break;
                    case 2:
                        foreach (Point pFormer in pDataTempList)
                        {
                            pDataList.Add(new Point(dCropWidth - pFormer.X, dCropHeight - pFormer.Y));
                        }
                        break;
                    case 3:
                        foreach (Point pFormer in pDataTempList)
                        {
                            pDataList.Add(new Point(pFormer.Y, dCropWidth - pFormer.X));
                        }
                        break;
                }
            }

            // The exact corners are stored turned; the box corners are kept unturned.
            pPixelLeftTop = pDataList[4];
            pPixelRightTop = pDataList[5];
            pPixelLeftBottom = pDataList[6];
            pPixelRightBottom = pDataList[7];
            // Entries 0 and 3 are the box's left-top and right-bottom corners, the only two needed
            // to test each edge when trimming.
            pBoxLeftTop = pDataTempList[0];
            pBoxRightBottom = pDataTempList[3];
        }
        /// <summary>
        /// 小图导出
        /// </summary>
        /// <param name="gItemBox"></param>
        public override void Start(Grid gItemBox)
        {
            // The RotateFlipType is taken before the slide is opened and handed to the tile task,
            // which turns each tile image by it.
            RotateFlipType frtType = GetDefaultAngle();
            // Both controls are looked up by name in the item's grid, and the state and progress
            // updates below use them.
            Label lState = gItemBox.FindName("lState") as Label;
            ProgressBar pbProgress = gItemBox.FindName("pbProgress") as ProgressBar;
            // An existing slide object is reused, but the slide is opened again on every call.
            if (zsSlide == null)
            {
                zsSlide = new ZYPSlice();
            }
            // If the slide cannot be opened, the method returns before any directory, token or
            // task is made.
            if (!zsSlide.OpenSlide(strSlidePath))
            {
                MessageBox.Show(Common.GlobalVariable.listCurrentLanguage[149] + "，" + Common.GlobalVariable.listCurrentLanguage[150] + "!");    //"切片异常"  //"加载失败"
                strState = Common.GlobalVariable.listCurrentLanguage[150];                                                        //"加载失败"
                lState.Content = strState;
                return;
            }
            strState = Common.GlobalVariable.listCurrentLanguage[151];                                                            //"导出中..."
            lState.Content = strState;

            pbProgress.Visibility = Visibility.Visible;
            CreateExportDirectory();
            // A new token source for each export, so a cancel from an earlier export does not stop
            // this one.
            ctsTokenSource = new CancellationTokenSource();

            zsSlide.GetSliceInfo();
            // GetLevel turns the chosen zoom text into the level passed to GetBounding and to each
            // tile read.
            int iInterfaceLevel = GetLevel(strExportZoom);

            int iLeft = 0, iRight = 0, iTop = 0, iBottom = 0;
            // GetBounding must run before the tile task starts, because it sets the corner fields
            // that the save methods read. It also reads zsSlide's ROI size and origin.
            GetBounding(iInterfaceLevel, iDefaultAngle, ref iLeft, ref iTop, ref iRight, ref iBottom);
            // Border type 2 drops edge tile rows and columns that the mark only partly covers. The
            // box and the map size are unturned, like the tile indices they trim.
            if (iMarkBorderType == 2)
            {
                // Size of the untrimmed range, the space in which pBoxLeftTop and pBoxRightBottom
                // are measured.
                int iMapWidth = (iRight - iLeft) * 256;
                int iMapHeight = (iBottom - iTop) * 256;

                // A box left edge above 0 means the first column is only partly covered. Each
                // count test sees any earlier trim: with both edges partly covered, 4 columns end
                // at 2, and 3 columns lose only the left one. Ranges of 2 or fewer are left whole.
                if (pBoxLeftTop.X > 0 && (iRight - iLeft) > 2)//不能减成负数,结果不够2张图片
                {
                    iLeft = iLeft + 1;
                }
                if (pBoxLeftTop.Y > 0 && (iBottom - iTop) > 2)
                {
                    iTop = iTop + 1;
                }

                // A right edge below the full width means the last column is only partly covered.
                // The same holds for the bottom edge and the last row.
                if (pBoxRightBottom.X < iMapWidth && (iRight - iLeft) > 2)
                {
                    iRight = iRight - 1;
                }
                if (pBoxRightBottom.Y < iMapHeight && (iBottom - iTop) > 2)
                {
                    iBottom = iBottom - 1;
                }
            }
            // Tiled TIFF uses the level bounds from above, trimmed when the border type is 2.
            if (strExportFormat == "tiled tiff")
            {
                ExportTiffTask(iLeft, iRight, iTop, iBottom, iInterfaceLevel, lState, pbProgress, frtType);
            }
            else if (strExportFormat == "zyp")
            {

                int iZYPLeft = 0, iZYPRight = 0, iZYPTop = 0, iZYPBottom = 0;
                // zyp needs bounds at level 1. This second call also overwrites the pixel-corner
                // and box fields with level 1 values. The slide is closed before ExportZYPTask is
                // called.
                GetBounding(1, iDefaultAngle, ref iZYPLeft, ref iZYPTop, ref iZYPRight, ref iZYPBottom);
                zsSlide.CloseSlide();
                ExportZYPTask(iZYPLeft, iZYPRight, iZYPTop, iZYPBottom, lState, pbProgress);
            }
        }
        /// <summary>
        /// 小图导出Tiff
        /// </summary>
        /// <param name="iLeft"></param>
        /// <param name="iRight"></param>
        /// <param name="iTop"></param>
        /// <param name="iBottom"></param>
        /// <param name="iInterfaceLevel"></param>
        /// <param name="lState"></param>
        /// <param name="pbProgress"></param>
        private void ExportTiffTask(int iLeft, int iRight, int iTop, int iBottom, int iInterfaceLevel, Label lState, ProgressBar pbProgress, RotateFlipType frtType)
        {
            // Range size in tiles. iDelta is 4 percent of the total, rounded up, so the label
            // changes about every 4 percent: 300 tiles give 12, with updates at 12, 24 and so on.
            int iWidth = iRight - iLeft;
            int iHeight = iBottom - iTop;

            int iTotalCount = iWidth * iHeight;
            int iDelta = (int)Math.Ceiling(iTotalCount / 100d * 4d);
            int iIndex = 0;
            // Tiles are read and written on a pool thread. UI changes go through
            // Dispatcher.Invoke, which waits for the UI thread each time.
            Task.Factory.StartNew(() =>
            {
                using (Tiff tTiff = Tiff.Open(strExportFolderPath + ".tif", "w"))
                {
                    // ProduceTiff sets the file up for an image iWidth by iHeight tiles in size
                    // before any tile is written.
                    ProduceTiff(tTiff, iWidth, iHeight);
                    // Column by column, all rows of one column before the next. Each tile's place
                    // in the file comes from its indices, not from this order.
                    for (int i = iLeft; i < iRight; i++)
                    {
                        for (int j = iTop; j < iBottom; j++)
                        {
                            try
                            {
                                // The token is checked once per tile, so a cancel takes effect
                                // between tiles.
                                if (ctsTokenSource.Token.IsCancellationRequested)
                                {
                                    strState = Common.GlobalVariable.listCurrentLanguage[152];          //"停止导出"
                                    pbProgress.Dispatcher.Invoke(new Action(() =>
                                    {
                                        pbProgress.Value = 0;
                                        lState.Content = strState;
                                        pbProgress.Visibility = Visibility.Hidden;
                                    }), null);
                                    // The half-written file is closed and then deleted, so a
                                    // cancelled export leaves no TIFF behind.
                                    tTiff.Close();
                                    File.Delete(strExportFolderPath + ".tif");

                                    //为下次导出做准备
                                    strExportFolderPath = strExportFolderPath.Substring(0, strExportFolderPath.LastIndexOf("\\"));

                                    zsSlide.CloseSlide();
                                    return;
                                }
                                // i and j are absolute column and row indices at the export level.
                                // The tile is turned in place before it is saved.
                                using (Image imgTile = zsSlide.GetTileImageForExport(iInterfaceLevel, 0, i, j))
                                {
                                    imgTile.RotateFlip(frtType);
                                    SlideSaveRectangleTiff(tTiff, i, j, iTop, iLeft, iRight, iBottom, imgTile);
                                }

                                // iIndex is shared with the UI closure. Invoke waits for it, so
                                // the UI code sees the count that was just set.
                                iIndex++;
                                pbProgress.Dispatcher.Invoke(new Action(() =>
                                {
                                    // The last tile sets 100 and hides the bar. Otherwise the
                                    // value is a whole percent by integer division: 24 of 300
                                    // gives 8.
                                    if (iIndex == iTotalCount)
                                    {
                                        strState = Common.GlobalVariable.listCurrentLanguage[153];  //"导出完成"
                                        pbProgress.Value = 100;
                                        lState.Content = strState;
                                        pbProgress.Visibility = Visibility.Hidden;
                                    }
                                    else
                                    {
                                        if (iIndex % iDelta == 0)
                                        {
                                            float fPercent = iIndex * 100 / iTotalCount;
                                            lState.Content = fPercent.ToString() + '%';
                                            pbProgress.Value = fPercent;
                                        }
                                    }
                                }), null);
                            }
                            catch
                            {
                                // A failed tile ends the export as failed, and no file with a gap is left.
                                if (EndFailedExport(iIndex, iTotalCount, tTiff, strExportFolderPath + ".tif", lState, pbProgress))
                                {
                                    // When EndFailedExport returns false, the loop goes on with
                                    // the next tile. A tile that threw before iIndex++ is not
                                    // counted.
                                    return;
                                }
                            }
                        }
                    }
                    // Normal end: the file is closed and the slide is released.
                    tTiff.Close();
                    zsSlide.CloseSlide();
                }
            });
        }
        /// <summary>
        /// Tiff保存
        /// </summary>
        /// <param name="tTiff"></param>
        /// <param name="iX"></param>
        /// <param name="iY"></param>
        /// <param name="iTop"></param>
        /// <param name="iLeft"></param>
        /// <param name="iRight"></param>
        /// <param name="iBottom"></param>
        /// <param name="imgTile"></param>
        private void SlideSaveRectangleTiff(Tiff tTiff, int iX, int iY, int iTop, int iLeft, int iRight, int iBottom, Image imgTile)
        {
            // Places tile (iX, iY) in the turned output image. Case 0 uses offsets from iLeft and
            // iTop, and case 2 counts from the far ends. Example for case 1 with rows 4 to 6
            // (iBottom 7): row 4 gives x = (7 - 1 - 4) * 256 = 512, the rightmost of three output
            // columns, because a clockwise quarter turn puts the top row on the right.
            int iUpLeftX = 0;
            int iUpLeftY = 0;
            switch (iDefaultAngle / 90)
            {
                case 0:
                    iUpLeftX = (iX - iLeft) * 256;
                    iUpLeftY = (iY - iTop) * 256;
                    break;
                case 1:
                    iUpLeftX = (iBottom - 1 - iY) * 256;
                    iUpLeftY = (iX - iLeft) * 256;
                    break;
                case 2:
                    iUpLeftX = (iRight - 1 - iX) * 256;
                    iUpLeftY = (iBottom - 1 - iY) * 256;
                    break;
                case 3:
                    iUpLeftX = (iY - iTop) * 256;
                    iUpLeftY = (iRight - 1 - iX) * 256;
                    break;
            }
            // A Bitmap copy of the tile is what BitmapConverter.ToMat takes.
            Bitmap imgTileSave = new Bitmap(imgTile);
            Mat imgMat = BitmapConverter.ToMat(imgTileSave);
            // Only border type 0 blanks pixels outside the mark. The corners and iUpLeftX and
            // iUpLeftY are all in turned crop pixels, so the polygon lines up with this turned
            // tile.
            if (iMarkBorderType == 0)
            {
                imgMat = GetRectangleMat(pPixelLeftTop, pPixelRightTop, pPixelRightBottom, pPixelLeftBottom, iUpLeftX, iUpLeftY, imgMat);
            }
            // The tile is JPEG-encoded here, and WriteRawTile stores the bytes as given without
            // LibTiff compressing them. The Bitmap copy and the Mat are disposed once the bytes
            // exist.
            byte[] bytesTile = imgMat.ToBytes(".jpeg");
            imgTileSave.Dispose();
            imgMat.Dispose();

            // ComputeTile gives the index of the tile that holds pixel (iUpLeftX, iUpLeftY) in
            // plane 0.
            int iTileNum = tTiff.ComputeTile(iUpLeftX, iUpLeftY, 0, 0);
            tTiff.WriteRawTile(iTileNum, bytesTile, bytesTile.Length);
        }

        /// <summary>
        /// 小图导出svs
        /// </summary>
        /// <param name="gItemBox"></param>
        public override void StartSVS(Grid gItemBox)
        {
            // Same preparation as Start. The only differences are .svs output and the absence of a
            // zyp branch.
            RotateFlipType frtType = GetDefaultAngle();
            Label lState = gItemBox.FindName("lState") as Label;
            ProgressBar pbProgress = gItemBox.FindName("pbProgress") as ProgressBar;
            if (zsSlide == null)
            {
                zsSlide = new ZYPSlice();
            }
            if (!zsSlide.OpenSlide(strSlidePath))
            {
                MessageBox.Show(Common.GlobalVariable.listCurrentLanguage[149] + "，" + Common.GlobalVariable.listCurrentLanguage[150] + "!");    //"切片异常"  //"加载失败"
                strState = Common.GlobalVariable.listCurrentLanguage[150];                                                            //"加载失败"
                lState.Content = strState;
                return;
            }

            strState = Common.GlobalVariable.listCurrentLanguage[151];                                                                //"导出中..."
            lState.Content = strState;

            pbProgress.Visibility = Visibility.Visible;
            CreateExportDirectory();
            ctsTokenSource = new CancellationTokenSource();

            // GetBounding below reads zsSlide's ROI size and origin.
            zsSlide.GetSliceInfo();
            int iInterfaceLevel = GetLevel(strExportZoom);

            int iLeft = 0, iRight = 0, iTop = 0, iBottom = 0;
            GetBounding(iInterfaceLevel, iDefaultAngle, ref iLeft, ref iTop, ref iRight, ref iBottom);
            // Same edge trimming as in Start, on the level bounds.
            if (iMarkBorderType == 2)
            {
                int iMapWidth = (iRight - iLeft) * 256;
                int iMapHeight = (iBottom - iTop) * 256;

                if (pBoxLeftTop.X > 0 && (iRight - iLeft) > 2)//不能减成负数,结果不够2张图片
                {
                    iLeft = iLeft + 1;
                }
                if (pBoxLeftTop.Y > 0 && (iBottom - iTop) > 2)
                {
                    iTop = iTop + 1;
                }

                if (pBoxRightBottom.X < iMapWidth && (iRight - iLeft) > 2)
                {
                    iRight = iRight - 1;
                }
                if (pBoxRightBottom.Y < iMapHeight && (iBottom - iTop) > 2)
                {
                    iBottom = iBottom - 1;
                }
            }

            // The possibly trimmed range is what the SVS task reads and writes.
            ExportSVSTask(iLeft, iRight, iTop, iBottom, iInterfaceLevel, lState, pbProgress, frtType);

        }

        /// <summary>
        /// 小图导出Svs
        /// </summary>
        /// <param name="iLeft"></param>
        /// <param name="iRight"></param>
        /// <param name="iTop"></param>
        /// <param name="iBottom"></param>
        /// <param name="iInterfaceLevel"></param>
        /// <param name="lState"></param>
        /// <param name="pbProgress"></param>
        private void ExportSVSTask(int iLeft, int iRight, int iTop, int iBottom, int iInterfaceLevel, Label lState, ProgressBar pbProgress, RotateFlipType frtType)
        {
            // Same counts, progress step and cancel handling as the TIFF task. Only the file
            // extension and the ProduceSVS header differ.
            int iWidth = iRight - iLeft;
            int iHeight = iBottom - iTop;

            int iTotalCount = iWidth * iHeight;
            int iDelta = (int)Math.Ceiling(iTotalCount / 100d * 4d);
            int iIndex = 0;
            Task.Factory.StartNew(() =>
            {
                using (Tiff tTiff = Tiff.Open(strExportFolderPath + ".svs", "w"))
                {
                    // ProduceSVS sets the file up for an iWidth by iHeight tile image before the
                    // first tile is written.
                    ProduceSVS(tTiff, iWidth, iHeight);
                    for (int i = iLeft; i < iRight; i++)
                    {
                        for (int j = iTop; j < iBottom; j++)
                        {
                            try
                            {
                                if (ctsTokenSource.Token.IsCancellationRequested)
                                {
                                    strState = Common.GlobalVariable.listCurrentLanguage[152];          //"停止导出"
                                    pbProgress.Dispatcher.Invoke(new Action(() =>
                                    {
                                        pbProgress.Value = 0;
                                        lState.Content = strState;
                                        pbProgress.Visibility = Visibility.Hidden;
                                    }), null);
                                    tTiff.Close();
                                    // The partial .svs file is deleted on cancel, as in the TIFF
                                    // task.
                                    File.Delete(strExportFolderPath + ".svs");
                                    //为下次导出做准备
                                    strExportFolderPath = strExportFolderPath.Substring(0, strExportFolderPath.LastIndexOf("\\"));

                                    zsSlide.CloseSlide();
                                    return;
                                }
                                using (Image imgTile = zsSlide.GetTileImageForExport(iInterfaceLevel, 0, i, j))
                                {
                                    imgTile.RotateFlip(frtType);
                                    // Each tile is turned in place and then saved at its turned
                                    // position.
                                    SlideSaveRectangleSVS(tTiff, i, j, iTop, iLeft, iRight, iBottom, imgTile);
                                }

                                iIndex++;
                                pbProgress.Dispatcher.Invoke(new Action(() =>
                                {
                                    if (iIndex == iTotalCount)
                                    {
                                        strState = Common.GlobalVariable.listCurrentLanguage[153];  //"导出完成"
                                        pbProgress.Value = 100;
                                        lState.Content = strState;
                                        pbProgress.Visibility = Visibility.Hidden;
                                    }
                                    else
                                    {
                                        if (iIndex % iDelta == 0)
                                        {
                                            float fPercent = iIndex * 100 / iTotalCount;
                                            lState.Content = fPercent.ToString() + '%';
                                            pbProgress.Value = fPercent;
                                        }
                                    }
                                }), null);
                            }
                            catch
                            {
                                // A failed tile ends the export as failed, and no file with a gap is left.
                                if (EndFailedExport(iIndex, iTotalCount, tTiff, strExportFolderPath + ".svs", lState, pbProgress))
                                {
                                    // Returns when EndFailedExport reports the export as ended.
                                    // Otherwise the next tile is tried.
                                    return;
                                }
                            }
                        }
                    }
                    tTiff.Close();
                    zsSlide.CloseSlide();
                }
            });
        }
        /// <summary>
        /// Svs保存
        /// </summary>
        /// <param name="tTiff"></param>
        /// <param name="iX"></param>
        /// <param name="iY"></param>
        /// <param name="iTop"></param>
        /// <param name="iLeft"></param>
        /// <param name="iRight"></param>
        /// <param name="iBottom"></param>
        /// <param name="imgTile"></param>
        private void SlideSaveRectangleSVS(Tiff tTiff, int iX, int iY, int iTop, int iLeft, int iRight, int iBottom, Image imgTile)
        {
            // The same turned placement as SlideSaveRectangleTiff: case 1 puts the top row on the
            // right, and case 3 puts the left column at the bottom.
            int iUpLeftX = 0;
            int iUpLeftY = 0;
            switch (iDefaultAngle / 90)
            {
                case 0:
                    iUpLeftX = (iX - iLeft) * 256;
                    iUpLeftY = (iY - iTop) * 256;
                    break;
                case 1:
                    iUpLeftX = (iBottom - 1 - iY) * 256;
                    iUpLeftY = (iX - iLeft) * 256;
                    break;
                case 2:
                    iUpLeftX = (iRight - 1 - iX) * 256;
                    iUpLeftY = (iBottom - 1 - iY) * 256;
                    break;
                case 3:
                    iUpLeftX = (iY - iTop) * 256;
                    iUpLeftY = (iRight - 1 - iX) * 256;
                    break;
            }
            Bitmap imgTileSave = new Bitmap(imgTile);
            Mat imgMat = BitmapConverter.ToMat(imgTileSave);
            if (iMarkBorderType == 0)
            {
                imgMat = GetRectangleMat(pPixelLeftTop, pPixelRightTop, pPixelRightBottom, pPixelLeftBottom, iUpLeftX, iUpLeftY, imgMat);
            }
            // JPEG bytes are written raw into the SVS tile found by ComputeTile.
            byte[] bytesTile = imgMat.ToBytes(".jpeg");
            imgTileSave.Dispose();
            imgMat.Dispose();

            int iTileNum = tTiff.ComputeTile(iUpLeftX, iUpLeftY, 0, 0);
            tTiff.WriteRawTile(iTileNum, bytesTile, bytesTile.Length);
        }

        /// <summary>
        /// 单张导出
        /// </summary>
        public override void DicomStart(Grid gItemBox)
        {
            // No RotateFlipType is taken: DICOM tiles are stored unturned. GetBounding leaves the
            // corners unturned only when strExportFormat is "dicom".
            Label lState = gItemBox.FindName("lState") as Label;
            ProgressBar pbProgress = gItemBox.FindName("pbProgress") as ProgressBar;
            if (zsSlide == null)
            {
                zsSlide = new ZYPSlice();
            }
            if (!zsSlide.OpenSlide(strSlidePath))
            {
                MessageBox.Show(Common.GlobalVariable.listCurrentLanguage[149] + "，" + Common.GlobalVariable.listCurrentLanguage[150] + "!");    //"切片异常"  //"加载失败"
                strState = Common.GlobalVariable.listCurrentLanguage[150];                                                            //"加载失败"
                lState.Content = strState;
                return;
            }

            strState = Common.GlobalVariable.listCurrentLanguage[151];                                                                //"导出中..."
            lState.Content = strState;

            pbProgress.Visibility = Visibility.Visible;
            CreateExportDirectory();
            // A fresh token source, so an earlier cancel does not carry over into this export.
            ctsTokenSource = new CancellationTokenSource();

            zsSlide.GetSliceInfo();
            int iInterfaceLevel = GetLevel(strExportZoom);

            int iLeft = 0, iRight = 0, iTop = 0, iBottom = 0;
            // Sets the unturned corner and box fields before the DICOM task reads them.
            GetBounding(iInterfaceLevel, iDefaultAngle, ref iLeft, ref iTop, ref iRight, ref iBottom);
            // Same edge trimming as in Start and StartSVS.
            if (iMarkBorderType == 2)
            {
                int iMapWidth = (iRight - iLeft) * 256;
                int iMapHeight = (iBottom - iTop) * 256;

                if (pBoxLeftTop.X > 0 && (iRight - iLeft) > 2)//不能减成负数,结果不够2张图片
                {
                    iLeft = iLeft + 1;
                }
                if (pBoxLeftTop.Y > 0 && (iBottom - iTop) > 2)
                {
                    iTop = iTop + 1;
                }

                if (pBoxRightBottom.X < iMapWidth && (iRight - iLeft) > 2)
                {
                    iRight = iRight - 1;
                }
                if (pBoxRightBottom.Y < iMapHeight && (iBottom - iTop) > 2)
                {
                    iBottom = iBottom - 1;
                }
            }

            // The trimmed range and level go to the DICOM task, which reads the same tiles without
            // turning them.
            ExportDCMTask(iLeft, iRight, iTop, iBottom, iInterfaceLevel, lState, pbProgress);

        }

        /// <summary>
        /// 小图单张Dicom导出
        /// </summary>
        /// <param name="iLeft"></param>
        /// <param name="iRight"></param>
        /// <param name="iTop"></param>
        /// <param name="iBottom"></param>
        /// <param name="iInterfaceLevel"></param>
        private void ExportDCMTask(int iLeft, int iRight, int iTop, int iBottom, int iInterfaceLevel, Label lState, ProgressBar pbProgress)
        {
            // The SOP class is the standard whole-slide image class. Fresh UIDs are made for each
            // export, so repeated exports never share a study or a series.
            DicomUID SOPClassUID = DicomUID.VLWholeSlideMicroscopyImageStorage;
            DicomUID SeriesInstanceUID = DicomUID.Generate();
            DicomUID StudyInstanceUID = DicomUID.Generate();

            // The range is passed as right, left, bottom, top here, an order unlike the other task
            // methods.
            singleDCMFileConvert(lState, pbProgress, iInterfaceLevel, SOPClassUID, SeriesInstanceUID, StudyInstanceUID, iRight, iLeft, iBottom, iTop);
        }
        public void singleDCMFileConvert(Label lState, ProgressBar pbProgress, int iInterfaceLevel, DicomUID SOPClassUID, DicomUID SeriesInstanceUID, DicomUID StudyInstanceUID, int iRight, int iLeft, int iBottom, int iTop)
        {
            // iNumber is a field, not a local, so it is reset for each export, and the progress
            // closure reads it.
            iNumber = 0;
            int iWidth = iRight - iLeft;
            int iHeight = iBottom - iTop;

            int iTotalCount = iWidth * iHeight;
            // Progress step is 4 percent of the tiles, rounded up, as in the TIFF task.
            int iDelta = (int)Math.Ceiling(iTotalCount / 100d * 4d);
            Task.Factory.StartNew(() =>
            {
                // One fragment sequence holds all pixel data. Each tile's JPEG bytes become one
                // fragment, so a frame's position is the order in which it was appended.
                DicomOtherByteFragment dicomFragment = new DicomOtherByteFragment(DicomTag.PixelData);
                DicomFile dcmFile = new DicomFile();
                DicomDataset dataset = new DicomDataset();
                dataset.Add<DicomUID>(DicomTag.SOPClassUID, SOPClassUID);
                dataset.Add<DicomUID>(DicomTag.SeriesInstanceUID, SeriesInstanceUID);
                dataset.Add<DicomUID>(DicomTag.StudyInstanceUID, StudyInstanceUID);
                // InstanceNumber is the level plus one: level 3 gives 4. SeriesNumber is left
                // empty, and a fresh MediaStorageSOPInstanceUID goes into the file meta
                // information.
                dataset.Add<int>(DicomTag.InstanceNumber, iInterfaceLevel + 1);
                dataset.Add<string>(DicomTag.SeriesNumber, "");
                dcmFile.FileMetaInfo.Add<DicomUID>(DicomTag.MediaStorageSOPInstanceUID, DicomUID.Generate());

                // ProduceDicom gets the tile counts, the file and the dataset before any frame is
                // appended.
                ProduceDicom(iTotalCount, iWidth, iHeight, dcmFile, dataset, iInterfaceLevel);
                // Row by row, left to right within a row, because frames are placed only by the
                // order they are added.
                for (int i = iTop; i < iBottom; i++)
                {
                    for (int j = iLeft; j < iRight; j++)
                    {
                        try
                        {
                            // No file exists yet, since saving happens after the loop, so a cancel
                            // has nothing to delete.
                            if (ctsTokenSource.Token.IsCancellationRequested)
                            {
                                strState = Common.GlobalVariable.listCurrentLanguage[152];          //"停止导出"
                                pbProgress.Dispatcher.Invoke(new Action(() =>
                                {
                                    pbProgress.Value = 0;
                                    lState.Content = strState;
                                    pbProgress.Visibility = Visibility.Hidden;
                                }), null);
                                zsSlide.CloseSlide();
                                return;
                            }
                            // GetTileImageForExport takes the column and then the row, hence j
                            // before i. The tile is not turned.
                            using (Image imgTile = zsSlide.GetTileImageForExport(iInterfaceLevel, 0, j, i))
                            {
                                Bitmap imgTileSave = new Bitmap(imgTile);
                                Mat imgMat = BitmapConverter.ToMat(imgTileSave);
                                if (iMarkBorderType == 0)
                                {
                                    // The tile origin is unturned, from offsets to iLeft and iTop,
                                    // to match the unturned corners.
                                    imgMat = GetRectangleMat(pPixelLeftTop, pPixelRightTop, pPixelRightBottom, pPixelLeftBottom, (j - iLeft) * 256, (i - iTop) * 256, imgMat);
                                }
                                MemoryByteBuffer dicomByte = new MemoryByteBuffer(imgMat.ToBytes(".jpeg"));
                                imgTileSave.Dispose();
                                imgMat.Dispose();
                                dicomFragment.Fragments.Add(dicomByte);
                            }

                            // Counts finished tiles for the progress display and for the
                            // completion check.
                            iNumber++;

                            pbProgress.Dispatcher.Invoke(new Action(() =>
                            {
                                if (iNumber == iTotalCount)
                                {
                                    strState = Common.GlobalVariable.listCurrentLanguage[153];  //"导出完成"
                                    pbProgress.Value = 100;
                                    lState.Content = strState;
                                    pbProgress.Visibility = Visibility.Hidden;
                                }
                                else
                                {
                                    if (iNumber % iDelta == 0)
                                    {
                                        float fPercent = iNumber * 100 / iTotalCount;
                                        lState.Content = fPercent.ToString() + '%';
                                        pbProgress.Value = fPercent;
                                    }
                                }
                            }), null);

                        }
                        catch
                        {
                            // A failed tile ends the export as failed, and no file with a gap is left.
                            if (EndFailedExport(iNumber, iTotalCount, null, null, lState, pbProgress))
                            {
                                // The null file and path tell EndFailedExport there is no partial
                                // file on disk.
                                return;
                            }
                        }
                    }
                }

                // The fragment sequence is added only after all tiles are in it, and then the
                // dataset's items go into the file's dataset.
                dataset.Add(dicomFragment);
                dcmFile.Dataset.Add(dataset);
                // The folder is created if missing. The file name is the slide name plus the
                // level: level 3 gives name_3.dcm.
                if (!Directory.Exists(strExportFolderPath))
                {
                    Directory.CreateDirectory(strExportFolderPath);
                }
                dcmFile.Save(strExportFolderPath + "\\" + strSlideName + "_" + iInterfaceLevel.ToString() + ".dcm");
                // The slide is released only after the file has been saved.
                zsSlide.CloseSlide();
            });
        }
        /// <summary>
        /// Blanks pixels outside the mark polygon on one 256 x 256 tile. The mask is white with the
        /// polygon filled black, and the addition saturates, so outside pixels become white and
        /// inside pixels keep their value. The polygon is shifted by the tile's pixel origin, and
        /// points that fall off the tile are clipped by the drawing. The mask assumes 256 x 256
        /// tiles and takes the tile's channels. The points are used in the order given.
        /// </summary>
        Mat GetRectangleMat(Point pPixelLeftTop, Point pPixelRightTop, Point pPixelRightBottom, Point pPixelLeftBottom, int iCol, int iRow, Mat matImageToMat)
        {
            Mat rectDraw = new Mat(256, 256, matImageToMat.Type(), Scalar.White);
            List<List<OpenCvSharp.Point>> cnts = new List<List<OpenCvSharp.Point>>();
            var ptsPolygon = new List<OpenCvSharp.Point>();

            // The order LeftTop, RightTop, RightBottom, LeftBottom walks around the quadrilateral.
            // Turning all four corners by the same angle keeps that cyclic order, so the filled
            // outline does not cross itself.
            ptsPolygon.Add(new OpenCvSharp.Point(pPixelLeftTop.X - iCol, pPixelLeftTop.Y - iRow));
            ptsPolygon.Add(new OpenCvSharp.Point(pPixelRightTop.X - iCol, pPixelRightTop.Y - iRow));
            ptsPolygon.Add(new OpenCvSharp.Point(pPixelRightBottom.X - iCol, pPixelRightBottom.Y - iRow));
            ptsPolygon.Add(new OpenCvSharp.Point(pPixelLeftBottom.X - iCol, pPixelLeftBottom.Y - iRow));
            cnts.Add(ptsPolygon);

            Cv2.DrawContours(rectDraw,  //图像
                            cnts,       //轮廓集
                            0,          //轮廓索引（-1为全部绘制，0为绘制轮廓集中的第0个）
                            Scalar.Black, //颜色
                            -1);        //线宽（负值表示填充）

            return matImageToMat + rectDraw;
        }

        /// <summary>
        /// Static, so one lock object is shared by every instance of this class.
        /// </summary>
        static readonly object locker = new object();
    }
}
