/*
 * Exports a region of a slide with an elliptical mask: pixels inside the ellipse are kept, pixels
 * outside turn white, and the result is written as a tiled TIFF, an SVS file or one DICOM file,
 * while a "zyp" export is handed to ExportZYPTask. Each entry point opens the slide, creates the
 * export folder and a new cancellation source, then calls GetBounding. GetBounding turns the
 * mark's ratio corners into a tile range and stores the ellipse centre, axes and angle in fields.
 * A background task then walks that tile range, masks each 256-pixel tile in that tile's own
 * coordinates and writes it. It reports progress to the WPF label and bar through their
 * dispatcher, so GetBounding must have run before any tile is masked.
 */
using BitMiracle.LibTiff.Classic;
using CommonClassLibrary;
using Dicom;
using Dicom.IO.Buffer;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using SliceInterface;
using System;
using System.Collections.Generic;
using System.Drawing;
using EvriZo.Common;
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
    /// 椭圆打码转换者
    /// </summary>
    class EllipseMarkConverter : SlideConverter
    {
        /// <summary>
        /// 计算椭圆新角度
        /// </summary>
        private int iRelativeAngle;

        /// <summary>
        /// 椭圆长轴
        /// </summary>
        private double dEllipseLongAxis;

        /// <summary>
        /// Shorter side of the mark in output pixels, with dEllipseLongAxis as the longer side.
        /// These are full lengths: GetEllipseMat halves them for OpenCV. All four ellipse fields
        /// are written only by GetBounding and read by the per-tile masking methods.
        /// </summary>
        private double dEllipseMinorAxis;

        /// <summary>
        /// 椭圆中心点XY
        /// </summary>
        private Point pCenterPoint;

        /// <summary>
        /// 获取限量
        /// </summary>
        /// <param name="iInterfaceLevel"></param>
        /// <param name="iDefaultAngle"></param>
        /// <param name="iLeft"></param>
        /// <param name="iTop"></param>
        /// <param name="iRight"></param>
        /// <param name="iBottom"></param>
        private void GetBounding(int iInterfaceLevel, int iDefaultAngle, ref int iLeft, ref int iTop, ref int iRight, ref int iBottom)
        {
            //椭圆打码 4个顶点  由数组转置 方便获取最值
            double[] dRatioWidthArray = { pRatioLeftTop.X, pRatioRightTop.X, pRatioLeftBottom.X, pRatioRightBottom.X };
            double[] dRatioHeightArray = { pRatioLeftTop.Y, pRatioRightTop.Y, pRatioLeftBottom.Y, pRatioRightBottom.Y };
            // The minimum and maximum over the four ratio corners give an axis-aligned box. A mark
            // whose corners are not in order, or are turned, still yields a box that holds all of
            // them.
            double dRatioMinWidth = dRatioWidthArray.Min();           //椭圆打码四个顶点最小 X
            double dRatioMinHeight = dRatioHeightArray.Min();        // Y
            double dRatioMaxWidth = dRatioWidthArray.Max();          //椭圆打码四个顶点最大 X
            double dRatioMaxHeight = dRatioHeightArray.Max();        // Y

            // ROI size in pixels, taken from the slide's ROI tile counts at 256 pixels per tile.
            // The mark ratios are fractions of this size.
            Size sizeSlide = new Size(zsSlide.iROIWidth * 256, zsSlide.iROIHeight * 256);

            //获取缩放倍数在目标放大倍数零界点
            double dInterUpValue = 1 / Math.Pow(2, iInterfaceLevel - 1);

            //切片像素点偏移量px
            double dOffsetPointX = zsSlide.iROITopLeftX * dInterUpValue;
            // Only the fractional part of the scaled ROI origin is kept, turned into a pixel shift
            // inside one tile. For example, iROITopLeftX = 5 at level 2 gives 5 × 0.5 = 2.5, so
            // the shift is 0.5 × 256 = 128 px.
            dOffsetPointX = (dOffsetPointX - (int)dOffsetPointX) * 256;
            double dOffsetPointY = zsSlide.iROITopLeftY * dInterUpValue;
            dOffsetPointY = (dOffsetPointY - (int)dOffsetPointY) * 256;

            //椭圆打码四个点
            double dMarkLeft = dRatioMinWidth * sizeSlide.Width * dInterUpValue + dOffsetPointX;
            // Each edge is ratio × ROI pixel size × level scale + sub-tile shift. At level 1 the
            // scale is 1, at level 2 it is 0.5, and at level 3 it is 0.25.
            double dMarkTop = dRatioMinHeight * sizeSlide.Height * dInterUpValue + dOffsetPointY;
            double dMarkRight = dRatioMaxWidth * sizeSlide.Width * dInterUpValue + dOffsetPointX;
            double dMarkBottom = dRatioMaxHeight * sizeSlide.Height * dInterUpValue + dOffsetPointY;

            //页面截图坐标获取切块
            iLeft = (int)(Math.Floor(dMarkLeft / 256));
            // Left and top are rounded down and right and bottom are rounded up, so the tile range
            // always covers the whole mark. For example, edges at 300 and 700 px give tiles 1 to
            // 3, an exclusive range of two tiles.
            iTop = (int)(Math.Floor(dMarkTop / 256));
            iRight = (int)(Math.Ceiling(dMarkRight / 256));
            iBottom = (int)(Math.Ceiling(dMarkBottom / 256));

            double dAbsLeft = iLeft * 256;
            double dAbsTop = iTop * 256;
            double dAbsRight = iRight * 256;
            double dAbsBottom = iBottom * 256;

            // Size in pixels of the crop made from whole tiles. The rotation cases below need it
            // to mirror coordinates inside that crop.
            double dImageWidth = dAbsRight - dAbsLeft;
            double dImageHeight = dAbsBottom - dAbsTop;

            //打码点 重置 界面显示比例 成 256块内的绝对像素值
            dMarkLeft = dMarkLeft - dAbsLeft;
            // From here on, coordinates are relative to the top-left of the first exported tile.
            // For example, 300 − 256 = 44.
            dMarkTop = dMarkTop - dAbsTop;
            dMarkRight = dMarkRight - dAbsLeft;
            dMarkBottom = dMarkBottom - dAbsTop;
            Point pLeftTop = new Point(dMarkLeft, dMarkTop);
            Point pRightTop = new Point(dMarkRight, dMarkTop);
            Point pLeftBottom = new Point(dMarkLeft, dMarkBottom);
            Point pRightBottom = new Point(dMarkRight, dMarkBottom);

            // The original corners are mapped the same way as the box corners. This keeps a turned
            // mark's own corner positions next to its bounding box.
            Point pRealLeftTop = new Point()
            {
                X = pRatioLeftTop.X * sizeSlide.Width * dInterUpValue + dOffsetPointX - dAbsLeft,
                Y = pRatioLeftTop.Y * sizeSlide.Height * dInterUpValue + dOffsetPointY - dAbsTop
            };

            Point pRealRightTop = new Point()
            {
                X = pRatioRightTop.X * sizeSlide.Width * dInterUpValue + dOffsetPointX - dAbsLeft,
                Y = pRatioRightTop.Y * sizeSlide.Height * dInterUpValue + dOffsetPointY - dAbsTop
            };

            Point pRealLeftBottom = new Point()
            {
                X = pRatioLeftBottom.X * sizeSlide.Width * dInterUpValue + dOffsetPointX - dAbsLeft,
                Y = pRatioLeftBottom.Y * sizeSlide.Height * dInterUpValue + dOffsetPointY - dAbsTop
            };
            Point pRealRightBottom = new Point()
            {
                X = pRatioRightBottom.X * sizeSlide.Width * dInterUpValue + dOffsetPointX - dAbsLeft,
                Y = pRatioRightBottom.Y * sizeSlide.Height * dInterUpValue + dOffsetPointY - dAbsTop
            };
            // The centre is the ninth entry in the list (index 8), and that entry alone becomes
            // pCenterPoint after the rotation below.
            Point pRealCenter = new Point()
            {
                X = pRatioCenter.X * sizeSlide.Width * dInterUpValue + dOffsetPointX - dAbsLeft,
                Y = pRatioCenter.Y * sizeSlide.Height * dInterUpValue + dOffsetPointY - dAbsTop
            };

            //椭圆打码四个点
            List<Point> loPoints = new List<Point>() { pLeftTop, pRightTop, pLeftBottom, pRightBottom, pRealLeftTop, pRealRightTop, pRealLeftBottom, pRealRightBottom, pRealCenter };

            //根据导出时设置角度修正绝对像素值
            List<Point> loPointsAngle = new List<Point>();
            // The export angle is taken in steps of 90 degrees, and the remainder picks one of
            // four mappings. The mapping is applied to every point, so the points follow the
            // tiles, which RotateFlip turns the same way.
            switch (iDefaultAngle / 90 % 4)
            {
                case 0:
                    loPointsAngle = loPoints;       //无角度调整
                    break;
                case 1:
                    //角度调整 90
                    foreach (Point p in loPoints)
                    {
                        // A quarter turn: x becomes H − y and y becomes x, where H is the crop
                        // height. With H = 512, a point (44, 100) moves to (412, 44).
                        Point pNewPoint = new Point(dImageHeight - p.Y, p.X);
                        loPointsAngle.Add(pNewPoint);
                    }
                    break;
                case 2:
                    //角度调整 180
                    foreach (Point p in loPoints)
                    {
                        // A half turn mirrors both axes inside the crop: (x, y) becomes (W − x, H
                        // − y).
                        Point pNewPoint = new Point(dImageWidth - p.X, dImageHeight - p.Y);
                        loPointsAngle.Add(pNewPoint);
                    }
                    break;
                case 3:
                    //角度调整 270
                    foreach (Point p in loPoints)
                    {
                        // Three quarter turns: (x, y) becomes (y, W − x), where W is the crop
                        // width.
                        Point pNewPoint = new Point(p.Y, dImageWidth - p.X);
                        loPointsAngle.Add(pNewPoint);
                    }
                    break;
                default:
                    break;
            }
            //dicom切片不做旋转修正
            if (strExportFormat == "dicom")
            {
                // DICOM tiles are written unrotated, so the points keep their unrotated positions
                // as well, and the ellipse keeps its angle on the unturned slide.
                loPointsAngle = loPoints;
            }

            //椭圆 中心点坐标
            pCenterPoint = loPointsAngle[8];

            //椭圆长短轴
            double dEllipseWidth  = dMarkRatioWidth * sizeSlide.Width * dInterUpValue;
            // The axis lengths are scaled like the edges but get no sub-tile shift, because they
            // are lengths and not positions.
            double dEllipseHeight = dMarkRatioHeight * sizeSlide.Height * dInterUpValue;

            //椭圆角度
            if (dEllipseWidth < dEllipseHeight)             //横坐标短于纵坐标
            {
                // The angle handed to OpenCV measures the ellipse's first axis, which
                // GetEllipseMat makes the minor axis. When the mark is taller than wide, that
                // minor axis already lies along x, so only the export angle minus the slide angle
                // at the time the mark was added is needed, wrapped by RemainderAngle with 360.
                iRelativeAngle = PublicMethods.RemainderAngle((iDefaultAngle - iSlideAngleWhenAdd), 360);   // 椭圆与x轴的夹角度数
            }
            else
            {
                // When the mark is wider than tall, the minor axis lies along y. The extra −90
                // turns OpenCV's first axis onto it. For example, export 0, slide 0 gives −90
                // before wrapping.
                iRelativeAngle = PublicMethods.RemainderAngle((iDefaultAngle - iSlideAngleWhenAdd - 90), 360);
            }



            // When width equals height, both axes take the same value and the ellipse is a circle.
            dEllipseLongAxis = (dEllipseWidth > dEllipseHeight) ? dEllipseWidth : dEllipseHeight;     //长轴
            dEllipseMinorAxis = (dEllipseWidth > dEllipseHeight) ? dEllipseHeight : dEllipseWidth;    //短轴
        }

        /// <summary>
        /// 启动转换者
        /// </summary>
        /// <param name="gItemBox"></param>
        public override void Start(Grid gItemBox)
        {
            //设置图像导出角度
            RotateFlipType frtType = GetDefaultAngle();

            // The label and bar are found by name in the item's grid. The task code writes to
            // both, and both are reached through the bar's dispatcher.
            System.Windows.Controls.Label lState = gItemBox.FindName("lState") as System.Windows.Controls.Label;
            ProgressBar pbProgress = gItemBox.FindName("pbProgress") as ProgressBar;

            // The slide object is kept in a field and reused between starts. It is created only if
            // none exists yet.
            if (zsSlide==null)
            {
                zsSlide = new ZYPSlice();
            }
            

            // If the slide does not open, the user is told, the state text is set and nothing is
            // exported or created.
            if (!zsSlide.OpenSlide(strSlidePath))
            {
                MessageBox.Show(GlobalVariable.listCurrentLanguage[149] + "，" + GlobalVariable.listCurrentLanguage[150]+"!");
                strState = GlobalVariable.listCurrentLanguage[150];
                lState.Content = strState;
                return;
            }

            // The state text is written to the field as well as to the label, so later steps and
            // the task can update it.
            strState = GlobalVariable.listCurrentLanguage[151];
            lState.Content = strState;
            pbProgress.Visibility = Visibility.Visible;

            //创建保存目录
            CreateExportDirectory();

            // A new token source is made for every start. A cancellation requested for an earlier
            // run therefore does not stop this one.
            ctsTokenSource = new CancellationTokenSource();
            zsSlide.GetSliceInfo();

            //获取保存层级
            int iInterfaceLevel = GetLevel(strExportZoom);

            //切片坐标
            int iLeft = 0, iRight = 0, iTop = 0, iBottom = 0;

            //获取范围
            GetBounding(iInterfaceLevel, iDefaultAngle, ref iLeft, ref iTop, ref iRight, ref iBottom);

            //保存为Tiff文件
            if (strExportFormat == "tiled tiff")
            {
                // The TIFF task runs in the background, so Start returns while tiles are still
                // being written.
                ExportTiffTask(iLeft, iRight, iTop, iBottom, iInterfaceLevel, lState, pbProgress, frtType);
            }
            else if (strExportFormat == "zyp")  //保存为zyp
            {
                int iLeft1 = 0, iRight1 = 0, iTop1 = 0, iBottom1 = 0;//切片坐标
                // A second bounding pass at level 1 (scale 1) overwrites the ellipse fields and
                // the tile range. The "zyp" export therefore sees full-resolution geometry, not
                // the geometry of the chosen zoom.
                GetBounding(1, iDefaultAngle, ref iLeft1, ref iTop1, ref iRight1, ref iBottom1);

                // The slide is closed here, before ExportZYPTask, whereas the TIFF path keeps it
                // open and closes it at the end of its task.
                zsSlide.CloseSlide();

                ExportZYPTask(iLeft1, iRight1, iTop1, iBottom1, lState, pbProgress);
            }
        }

        /// <summary>
        /// 导出为tiled tiff文件任务
        /// </summary>
        /// <param name="iLeft">工作区域左边坐标</param>
        /// <param name="iRight">右边坐标</param>
        /// <param name="iTop">顶部坐标</param>
        /// <param name="iBottom">底部坐标</param>
        /// <param name="iInterfaceLevel">保存层级</param>
        /// <param name="lState">状态显示label</param>
        /// <param name="pbProgress">进度条</param>
        /// <param name="frtType">旋转和翻转枚举</param>
        private void ExportTiffTask(int iLeft, int iRight, int iTop, int iBottom, int iInterfaceLevel, System.Windows.Controls.Label lState, ProgressBar pbProgress, RotateFlipType frtType)
        {
            // The width and height are tile counts, and their product is the number of tiles the
            // progress counter must reach.
            int iWidth = iRight - iLeft;
            int iHeight = iBottom - iTop;
            int iTotalCount = iWidth * iHeight;
            // Progress is reported about every 4% of the tiles, rounded up. For example, 250 tiles
            // gives a step of 10, and 10 tiles gives a step of 1, so every tile is reported.
            int iDelta = (int)Math.Ceiling(((double)iTotalCount) / 100 * 4);
            int iIndex = 0;

            //切片保存任务
            Task.Factory.StartNew(() =>
            {
                // The TIFF is named after the export folder path with ".tif" appended. The using
                // block disposes it even after the explicit Close calls below.
                using (Tiff tTiff = Tiff.Open(strExportFolderPath + ".tif", "w"))
                {
                    // The TIFF's layout is set from the tile counts before any tile is written.
                    ProduceTiff(tTiff, iWidth, iHeight);
                    // Columns are the outer loop and rows the inner loop. The visiting order does
                    // not matter, because each tile's place in the file comes from ComputeTile.
                    for (int iX = iLeft; iX < iRight; iX++)
                    {
                        for (int iY = iTop; iY < iBottom; iY++)
                        {
                            try
                            {
                                // Cancellation is checked once per tile, before the tile is read.
                                // On cancel, the partial file is closed and deleted and the slide
                                // is closed.
                                if (ctsTokenSource.Token.IsCancellationRequested)      //任务取消
                                {
                                    strState = GlobalVariable.listCurrentLanguage[152];
                                    pbProgress.Dispatcher.Invoke(new Action(() =>
                                    {
                                        pbProgress.Value = 0;
                                        lState.Content = strState;
                                        pbProgress.Visibility = Visibility.Collapsed;
                                    }));
                                    //关闭切片
                                    tTiff.Close();
                                    File.Delete(strExportFolderPath + ".tif");
                                    // The last path segment is cut off, leaving the parent folder,
                                    // for example "a\b\name" becomes "a\b". This assumes the path
                                    // contains a backslash.
                                    strExportFolderPath = strExportFolderPath.Substring(0, strExportFolderPath.LastIndexOf("\\"));
                                    zsSlide.CloseSlide();
                                    return;
                                }

                                //保存切片到指定目录
                                using (Image imgTile = zsSlide.GetTileImageForExport(iInterfaceLevel, 0, iX, iY))
                                {
                                    // The tile is turned to the export orientation before masking,
                                    // so its pixels line up with the rotated centre made by
                                    // GetBounding.
                                    imgTile.RotateFlip(frtType);  //可以用来实现图像翻转

                                    //打码加密
                                    SlideSaveEllipseTiff(tTiff, iX, iY, iTop, iLeft, iRight, iBottom, imgTile);
                                }

                                iIndex += 1;
                                // The UI update runs on the dispatcher thread, because WPF
                                // controls can be changed only there. Invoke waits for it to
                                // finish, so the counter it reads is the current one.
                                pbProgress.Dispatcher.Invoke(new Action(() =>
                                {
                                    // Completion is detected only when the counter reaches the
                                    // total. A run that ended early through the catch block does
                                    // not show the finished state.
                                    if (iIndex == iTotalCount)             //任务完成
                                    {
                                        strState = GlobalVariable.listCurrentLanguage[153];
                                        pbProgress.Value = 100;
                                        lState.Content = strState;
                                        pbProgress.Visibility = Visibility.Collapsed;
                                    }
                                    else if (iIndex % iDelta == 0)
                                    {
                                        // The percentage is computed in integer arithmetic before
                                        // it is stored as a float, so it is whole. For example,
                                        // 120 × 100 / 250 = 48.
                                        float fProgress = iIndex * 100 / iTotalCount;
                                        lState.Content = fProgress.ToString() + "%";
                                        pbProgress.Value = fProgress;
                                    }
                                }));
                            }
                            catch
                            {
                                // A failed tile ends the export as failed, and no file with a gap is left.
                                if (EndFailedExport(iIndex, iTotalCount, tTiff, strExportFolderPath + ".tif", lState, pbProgress))
                                {
                                    return;
                                }
                            }

                        }
                    }
                    // Reached only when every tile was visited without a cancel or a failed export
                    // ending the task.
                    tTiff.Close();
                    zsSlide.CloseSlide();
                }
            });
        }

        /// <summary>
        /// SlideSaveTiff重载 判别工作区范围后保存切片方法(椭圆打码)
        /// </summary>
        /// <param name="tTiff"></param>
        /// <param name="iX"></param>
        /// <param name="iY"></param>
        /// <param name="iLeft"></param>
        /// <param name="iTop"></param>
        /// <param name="iRight"></param>
        /// <param name="iBottom"></param>
        /// <param name="imgTile"></param>
        /// <returns></returns>
        private void SlideSaveEllipseTiff(Tiff tTiff, int iX, int iY, int iTop, int iLeft, int iRight, int iBottom, Image imgTile)
        {
            // iCol and iRow are the tile's top-left pixel in the turned output image. They place
            // the tile in the file and also move the ellipse centre into tile coordinates.
            int iCol = 0;
            int iRow = 0;

            //根据旋转角度获取相对绝对块坐标
            switch (iDefaultAngle / 90)
            {
                case 0:
                    iCol = (iX - iLeft) * 256;
                    iRow = (iY - iTop) * 256;
                    break;
                case 1:
                    // For a quarter turn, the last source row becomes the first output column. For
                    // example, with iLeft = 1, iTop = 2 and iBottom = 4, tile (1, 2) lands at
                    // column (4 − 1 − 2) × 256 = 256 and row 0.
                    iCol = (iBottom - 1 - iY) * 256;
                    iRow = (iX - iLeft) * 256;
                    break;
                case 2:
                    // For a half turn, both column and row are counted back from the far edge of
                    // the range.
                    iCol = (iRight - 1 - iX) * 256;
                    iRow = (iBottom - 1 - iY) * 256;
                    break;
                case 3:
                    // For three quarter turns, source rows become output columns, and source
                    // columns are counted back from the right.
                    iCol = (iY - iTop) * 256;
                    iRow = (iRight - 1 - iX) * 256;
                    break;
                default:
                    break;
            }

            // The tile is copied into a Bitmap so that OpenCvSharp's converter can read it into a
            // Mat.
            Bitmap bmpImage = new Bitmap(imgTile);

            //Bitmap转换为Mat
            Mat matImageToMat = new Mat(bmpImage.Width, bmpImage.Height, MatType.CV_8UC3);
            // After conversion, the Mat holds the tile's pixels and is passed to the masking step.
            BitmapConverter.ToMat(bmpImage, matImageToMat);

            //打椭圆马赛克
            Mat result = GetEllipseMat(iRelativeAngle, dEllipseLongAxis, dEllipseMinorAxis, pCenterPoint, iCol, iRow, matImageToMat);

            //保存到Tiff
            byte[] loBytes = result.ToBytes(".jpeg");
            bmpImage.Dispose();
            matImageToMat.Dispose();
            result.Dispose();
            // ComputeTile returns the index of the tile that holds pixel (iCol, iRow) in plane 0.
            // Because iCol and iRow are multiples of 256, this is the tile's own slot.
            int iTileNumber = tTiff.ComputeTile(iCol, iRow, 0, (short)0);
            // The JPEG bytes are written unchanged as the tile's raw data, so each tile is
            // compressed once, by OpenCV.
            tTiff.WriteRawTile(iTileNumber, loBytes, loBytes.Length);
        }

        /// <summary>
        /// 导出为SVS文件操作
        /// </summary>
        /// <param name="gItemBox"></param>
        public override void StartSVS(Grid gItemBox)
        {
            //设置图像导出角度
            RotateFlipType frtType = GetDefaultAngle();

            // This entry point repeats Start's checks and setup, but always exports an SVS file
            // and has no "zyp" branch.
            System.Windows.Controls.Label lState = gItemBox.FindName("lState") as System.Windows.Controls.Label;
            ProgressBar pbProgress = gItemBox.FindName("pbProgress") as ProgressBar;

            if (zsSlide == null)
            {
                zsSlide = new ZYPSlice();
            }

            if (!zsSlide.OpenSlide(strSlidePath))
            {
                MessageBox.Show(GlobalVariable.listCurrentLanguage[149] + "，" + GlobalVariable.listCurrentLanguage[150] + "!");
                strState = GlobalVariable.listCurrentLanguage[150];
                lState.Content = strState;
                return;
            }

            strState = GlobalVariable.listCurrentLanguage[151];
            lState.Content = strState;
            pbProgress.Visibility = Visibility.Visible;

            //创建保存目录
            CreateExportDirectory();

            ctsTokenSource = new CancellationTokenSource();
            // The slide information is loaded before GetBounding, which reads the slide's ROI
            // fields.
            zsSlide.GetSliceInfo();

            //获取保存层级
            int iSVSLevel = GetLevel(strExportZoom);

            //切片坐标
            int iLeft = 0, iRight = 0, iTop = 0, iBottom = 0;

            //获取范围
            GetBounding(iSVSLevel, iDefaultAngle, ref iLeft, ref iTop, ref iRight, ref iBottom);

            // As with TIFF, the work runs in a background task and this method returns at once.
            ExportSVSTask(iLeft, iRight, iTop, iBottom, iSVSLevel, lState, pbProgress, frtType);
        }

        /// <summary>
        /// 导出为SVS文件任务
        /// </summary>
        /// <param name="iLeft"></param>
        /// <param name="iRight"></param>
        /// <param name="iTop"></param>
        /// <param name="iBottom"></param>
        /// <param name="iInterfaceLevel"></param>
        /// <param name="lState"></param>
        /// <param name="pbProgress"></param>
        /// <param name="frtType"></param>
        private void ExportSVSTask(int iLeft, int iRight, int iTop, int iBottom, int iInterfaceLevel, System.Windows.Controls.Label lState, ProgressBar pbProgress, RotateFlipType frtType)
        {
            // The tile counts and progress step are computed as in the TIFF task. For example, 40
            // tiles gives a step of ceil(1.6) = 2.
            int iWidth = iRight - iLeft;
            int iHeight = iBottom - iTop;
            int iTotalCount = iWidth * iHeight;
            int iDelta = (int)Math.Ceiling(((double)iTotalCount) / 100 * 4);
            int iIndex = 0;

            //切片保存任务
            Task.Factory.StartNew(() =>
            {
                // Same loop as the TIFF task, except the file ends in ".svs" and its layout is set
                // by ProduceSVS.
                using (Tiff tTiff = Tiff.Open(strExportFolderPath + ".svs", "w"))
                {
                    ProduceSVS(tTiff, iWidth, iHeight);
                    for (int iX = iLeft; iX < iRight; iX++)
                    {
                        for (int iY = iTop; iY < iBottom; iY++)
                        {
                            try
                            {
                                if (ctsTokenSource.Token.IsCancellationRequested)      //任务取消
                                {
                                    strState = GlobalVariable.listCurrentLanguage[152];
                                    pbProgress.Dispatcher.Invoke(new Action(() =>
                                    {
                                        pbProgress.Value = 0;
                                        lState.Content = strState;
                                        pbProgress.Visibility = Visibility.Collapsed;
                                    }));
                                    //关闭切片
                                    tTiff.Close();
                                    // On cancel, the partial ".svs" file is deleted, and the
                                    // export path loses its last segment as in the TIFF task.
                                    File.Delete(strExportFolderPath + ".svs");
                                    strExportFolderPath = strExportFolderPath.Substring(0, strExportFolderPath.LastIndexOf("\\"));
                                    zsSlide.CloseSlide();
                                    return;
                                }

                                //保存切片到指定目录
                                using (Image imgTile = zsSlide.GetTileImageForExport(iInterfaceLevel, 0, iX, iY))
                                {
                                    // The tile is turned before masking so that its pixels match
                                    // the rotated centre from GetBounding.
                                    imgTile.RotateFlip(frtType);  //可以用来实现图像翻转

                                    //打码加密
                                    SlideSaveEllipseSVS(tTiff, iX, iY, iTop, iLeft, iRight, iBottom, imgTile);
                                }

                                // The counter is a local captured by the task's lambdas and is
                                // read on the dispatcher thread through Invoke.
                                iIndex += 1;
                                pbProgress.Dispatcher.Invoke(new Action(() =>
                                {
                                    if (iIndex == iTotalCount)             //任务完成
                                    {
                                        strState = GlobalVariable.listCurrentLanguage[153];
                                        pbProgress.Value = 100;
                                        lState.Content = strState;
                                        pbProgress.Visibility = Visibility.Collapsed;
                                    }
                                    else if (iIndex % iDelta == 0)
                                    {
                                        float fProgress = iIndex * 100 / iTotalCount;
                                        lState.Content = fProgress.ToString() + "%";
                                        pbProgress.Value = fProgress;
                                    }
                                }));
                            }
                            catch
                            {
                                // A failed tile ends the export as failed, and no file with a gap is left.
                                if (EndFailedExport(iIndex, iTotalCount, tTiff, strExportFolderPath + ".svs", lState, pbProgress))
                                {
                                    return;
                                }
                            }

                        }
                    }
                    // The file and slide are closed only after the whole tile range has been
                    // walked.
                    tTiff.Close();
                    zsSlide.CloseSlide();
                }
            });
        }


        /// <summary>
        /// SlideSaveTiff重载 判别工作区范围后保存切片方法 SVS
        /// </summary>
        /// <param name="tTiff"></param>
        /// <param name="iX"></param>
        /// <param name="iY"></param>
        /// <param name="iTop"></param>
        /// <param name="iLeft"></param>
        /// <param name="iRight"></param>
        /// <param name="iBottom"></param>
        /// <param name="imgTile"></param>
        private void SlideSaveEllipseSVS(Tiff tTiff, int iX, int iY, int iTop, int iLeft, int iRight, int iBottom, Image imgTile)
        {
            // Same placement as the TIFF variant: each tile's turned pixel offset both places it
            // and shifts the ellipse centre.
            int iCol = 0;
            int iRow = 0;

            //根据旋转角度获取相对绝对块坐标
            switch (iDefaultAngle / 90)
            {
                case 0:
                    iCol = (iX - iLeft) * 256;
                    iRow = (iY - iTop) * 256;
                    break;
                case 1:
                    iCol = (iBottom - 1 - iY) * 256;
                    iRow = (iX - iLeft) * 256;
                    break;
                case 2:
                    iCol = (iRight - 1 - iX) * 256;
                    iRow = (iBottom - 1 - iY) * 256;
                    break;
                case 3:
                    iCol = (iY - iTop) * 256;
                    iRow = (iRight - 1 - iX) * 256;
                    break;
                default:
                    break;
            }

            Bitmap bmpImage = new Bitmap(imgTile);

            //Bitmap转换为Mat
            Mat matImageToMat = new Mat(bmpImage.Width, bmpImage.Height, MatType.CV_8UC3);
            BitmapConverter.ToMat(bmpImage, matImageToMat);

            //打椭圆马赛克
            Mat result = GetEllipseMat(iRelativeAngle, dEllipseLongAxis, dEllipseMinorAxis, pCenterPoint, iCol, iRow, matImageToMat);

            //保存到Tiff
            byte[] loBytes = result.ToBytes(".jpeg");
            bmpImage.Dispose();
            matImageToMat.Dispose();
            result.Dispose();
            // The tile is written as raw JPEG bytes into the slot holding pixel (iCol, iRow).
            int iTileNumber = tTiff.ComputeTile(iCol, iRow, 0, (short)0);
            tTiff.WriteRawTile(iTileNumber, loBytes, loBytes.Length);
        }

        /// <summary>
        /// 导出为dicom文件操作
        /// </summary>
        /// <param name="gItemBox"></param>
        public override void DicomStart(Grid gItemBox)
        {
            //设置图像导出角度
            RotateFlipType frtType = GetDefaultAngle();

            // The DICOM path uses the same setup. Its tiles are never turned: frtType is computed
            // but not passed on to the tile loop.
            System.Windows.Controls.Label lState = gItemBox.FindName("lState") as System.Windows.Controls.Label;
            ProgressBar pbProgress = gItemBox.FindName("pbProgress") as ProgressBar;

            if (zsSlide == null)
            {
                zsSlide = new ZYPSlice();
            }

            if (!zsSlide.OpenSlide(strSlidePath))
            {
                MessageBox.Show(GlobalVariable.listCurrentLanguage[149] + "，" + GlobalVariable.listCurrentLanguage[150] + "!");
                strState = GlobalVariable.listCurrentLanguage[150];
                lState.Content = strState;
                return;
            }

            strState = GlobalVariable.listCurrentLanguage[151];
            lState.Content = strState;
            pbProgress.Visibility = Visibility.Visible;

            //创建保存目录
            CreateExportDirectory();

            ctsTokenSource = new CancellationTokenSource();
            zsSlide.GetSliceInfo();

            //获取保存层级
            int iInterfaceLevel = GetLevel(strExportZoom);

            //切片坐标
            int iLeft = 0, iRight = 0, iTop = 0, iBottom = 0;

            //获取范围
            GetBounding(iInterfaceLevel, iDefaultAngle, ref iLeft, ref iTop, ref iRight, ref iBottom);

            // GetBounding has already left the points unrotated for "dicom", so the tile offsets
            // used later need no turning either.
            ExportDCMTask(iLeft, iRight, iTop, iBottom, iInterfaceLevel, lState, pbProgress, frtType);
        }

        /// <summary>
        /// 导出为dicom文件任务
        /// </summary>
        /// <param name="iLeft"></param>
        /// <param name="iRight"></param>
        /// <param name="iTop"></param>
        /// <param name="iBottom"></param>
        /// <param name="iInterfaceLevel"></param>
        /// <param name="lState"></param>
        /// <param name="pbProgress"></param>
        /// <param name="frtType"></param>
        private void ExportDCMTask(int iLeft, int iRight, int iTop, int iBottom, int iInterfaceLevel, System.Windows.Controls.Label lState, ProgressBar pbProgress, RotateFlipType frtType)
        {
            // The SOP class is the standard whole-slide image class. New UIDs are made for every
            // export, so separate exports never share a series or study.
            DicomUID SOPClassUIDVL = DicomUID.VLWholeSlideMicroscopyImageStorage;
            DicomUID SeriesInstanceUIDVL = DicomUID.Generate();
            DicomUID StudyInstanceUIDVL = DicomUID.Generate();

            // The argument order here is right, left, bottom, top, matching the parameter list of
            // singleDCMFileConvert.
            singleDCMFileConvert(lState, pbProgress, iInterfaceLevel, SOPClassUIDVL, SeriesInstanceUIDVL, StudyInstanceUIDVL, iRight, iLeft, iBottom, iTop);
        }

        /// <summary>
        /// 单切片转换dicom 任务（Task）
        /// </summary>
        /// <param name="lState"></param>
        /// <param name="pbProgress"></param>
        /// <param name="iInterfaceLevel"></param>
        /// <param name="SOPClassUID"></param>
        /// <param name="SeriesInstanceUID"></param>
        /// <param name="StudyInstanceUID"></param>
        /// <param name="iRight"></param>
        /// <param name="iLeft"></param>
        /// <param name="iBottom"></param>
        /// <param name="iTop"></param>
        public void singleDCMFileConvert(System.Windows.Controls.Label lState, ProgressBar pbProgress, int iInterfaceLevel, DicomUID SOPClassUID, DicomUID SeriesInstanceUID, DicomUID StudyInstanceUID, int iRight, int iLeft, int iBottom, int iTop)
        {
            // The progress counter is a field reset at the start of each run, unlike the local
            // counters of the TIFF and SVS tasks.
            iNumber = 0;
            int iWidth = iRight - iLeft;
            int iHeight = iBottom - iTop;
            int iTotalCount = iWidth * iHeight;
            // Progress is reported about every 4% of tiles, as in the other exports.
            int iDelta = (int)Math.Ceiling(((double)iTotalCount) / 100 * 4);
            Task.Factory.StartNew(() =>
            {
                // Every masked tile becomes one JPEG fragment in a single encapsulated PixelData
                // element. The file is built in memory and written only after the loop.
                DicomOtherByteFragment OverlayDataOther = new DicomOtherByteFragment(DicomTag.PixelData);//存放所有打码后的瓦片

                DicomFile dicmfile = new DicomFile();
                DicomDataset dicmdataset = new DicomDataset();//存放文件标识符


                dicmdataset.Add<DicomUID>(DicomTag.SOPClassUID, SOPClassUID);
                dicmdataset.Add<DicomUID>(DicomTag.SeriesInstanceUID, SeriesInstanceUID);
                dicmdataset.Add<DicomUID>(DicomTag.StudyInstanceUID, StudyInstanceUID);
                // The instance number is the export level plus one, for example level 2 gives 3.
                dicmdataset.Add<int>(DicomTag.InstanceNumber, iInterfaceLevel + 1);
                dicmdataset.Add<string>(DicomTag.SeriesNumber, "");
                // A new SOP instance UID is generated for the file meta information of every
                // export.
                dicmfile.FileMetaInfo.Add<DicomUID>(DicomTag.MediaStorageSOPInstanceUID, DicomUID.Generate());
                // The image attributes are filled from the tile counts and level before any
                // fragment is added.
                ProduceDicom(iTotalCount, iWidth, iHeight, dicmfile, dicmdataset, iInterfaceLevel);

                // Despite the names, iX walks tile rows from top to bottom and iY walks columns
                // from left to right. Fragments are therefore added in row order, and each tile is
                // fetched as (column, row).
                for (int iX = iTop; iX < iBottom; iX++)
                {
                    for (int iY = iLeft; iY < iRight; iY++)
                    {
                        try
                        {
                            if (ctsTokenSource.Token.IsCancellationRequested)      //任务取消
                            {
                                strState = GlobalVariable.listCurrentLanguage[152];
                                pbProgress.Dispatcher.Invoke(new Action(() =>
                                {
                                    pbProgress.Value = 0;
                                    lState.Content = strState;
                                    pbProgress.Visibility = Visibility.Collapsed;
                                }));
                                zsSlide.CloseSlide();
                                return;
                            }

                            using (Image imgTile = zsSlide.GetTileImageForExport(iInterfaceLevel, 0, iY, iX))
                            {
                                // No RotateFlip is applied, and the angle passed to the mask
                                // subtracts the export angle again. The ellipse is therefore drawn
                                // at its angle on the unturned slide, and the tile offsets are the
                                // plain (column − iLeft, row − iTop) × 256.
                                Bitmap bmpImage = new Bitmap(imgTile);

                                //Bitmap转换为Mat
                                Mat matImageToMat = new Mat(bmpImage.Width, bmpImage.Height, MatType.CV_8UC3);
                                BitmapConverter.ToMat(bmpImage, matImageToMat);

                                //打椭圆马赛克
                                Mat result = GetEllipseMatDicom(iRelativeAngle - iDefaultAngle, dEllipseLongAxis, dEllipseMinorAxis, pCenterPoint, (iY - iLeft) * 256, (iX - iTop) * 256, matImageToMat);

                                MemoryByteBuffer buffer = new MemoryByteBuffer(result.ToBytes(".jpeg"));
                                bmpImage.Dispose();
                                matImageToMat.Dispose();
                                result.Dispose();


                                // The fragment order is the order of the loop, so a skipped tile
                                // would shift every later fragment.
                                OverlayDataOther.Fragments.Add(buffer);
                            }

                            // The field counter advances only after the fragment was added.
                            iNumber += 1;
                            pbProgress.Dispatcher.Invoke(new Action(() =>
                            {
                                if (iNumber == iTotalCount)             //任务完成
                                {
                                    strState = GlobalVariable.listCurrentLanguage[153];
                                    pbProgress.Value = 100;
                                    lState.Content = strState;
                                    pbProgress.Visibility = Visibility.Collapsed;
                                }
                                else if (iNumber % iDelta == 0)
                                {
                                    float fProgress = iNumber * 100 / iTotalCount;
                                    lState.Content = fProgress.ToString() + "%";
                                    pbProgress.Value = fProgress;
                                }
                            }));
                        }
                        catch
                        {
                            // A failed tile ends the export as failed, and no file with a gap is left.
                            if (EndFailedExport(iNumber, iTotalCount, null, null, lState, pbProgress))
                            {
                                return;
                            }
                        }
                    }
                }
                // The pixel data is added after all tiles. A cancelled run returns before this
                // point, so no file is written for it.
                dicmdataset.Add(OverlayDataOther);//数据集插入像素数据
                dicmfile.Dataset.Add(dicmdataset);

                //生成目录
                if (!Directory.Exists(strExportFolderPath))
                {
                    // The folder is created here if it is missing, because the file is saved into
                    // the export folder itself.
                    Directory.CreateDirectory(strExportFolderPath);
                }

                // The file name is the slide name, an underscore and the level. For example, level
                // 2 gives "name_2.dcm".
                dicmfile.Save(strExportFolderPath + '\\' + strSlideName + '_' + iInterfaceLevel.ToString() + ".dcm");     //存储为*.dcm
                zsSlide.CloseSlide();

            });
        }

        /// <summary>
        /// 随机打椭圆码
        /// </summary>
        /// <param name="iRelativeAngle"></param>
        /// <param name="dEllipseLongAxis"></param>
        /// <param name="dEllipseMinorAxis"></param>
        /// <param name="pCenterPoint"></param>
        /// <param name="iCol"></param>
        /// <param name="iRow"></param>
        /// <param name="matImageToMat"></param>
        /// <returns></returns>
        private Mat GetEllipseMat(int iRelativeAngle, double dEllipseLongAxis, double dEllipseMinorAxis, Point pCenterPoint, int iCol, int iRow, Mat matImageToMat)
        {
            // The mask starts as a white 256 × 256 image of the tile's type, with the ellipse to
            // be drawn in black.
            Mat matEllipseMask = new Mat(256, 256, matImageToMat.Type(), Scalar.White);//全白图像用来抠图画椭圆

            // The centre is moved from crop coordinates into this tile's coordinates by
            // subtracting the tile's pixel offset. It can lie outside the tile, in which case only
            // part of the ellipse, or none of it, is drawn.
            OpenCvSharp.Point pCenter = new OpenCvSharp.Point(pCenterPoint.X - iCol, pCenterPoint.Y - iRow);//椭圆中心点

            // OpenCV takes half-axes. The first, which follows the rotation angle, is the minor
            // half-axis and the second is the major one.
            OpenCvSharp.Size sEllipse = new OpenCvSharp.Size(dEllipseMinorAxis / 2, dEllipseLongAxis / 2);  //椭圆大小   
            // A thickness of −1 fills the ellipse, and the angle is in degrees.
            Cv2.Ellipse(matEllipseMask, pCenter, sEllipse, iRelativeAngle, 0, 360, Scalar.Black, -1);   //黑圈黑色打马赛克

            // The 8-bit addition saturates at 255. White mask pixels therefore turn the tile
            // white, and black ones (0) leave the tile's pixels unchanged inside the ellipse.
            Mat result = matImageToMat + matEllipseMask;

            // The caller owns the returned Mat and disposes it after encoding.
            return result;
        }

        /// <summary>
        /// dicom切片不改变坐标镜像图像（解决adaction插件问题）
        /// </summary>
        /// <param name="iRelativeAngle"></param>
        /// <param name="dEllipseLongAxis"></param>
        /// <param name="dEllipseMinorAxis"></param>
        /// <param name="pCenterPoint"></param>
        /// <param name="iCol"></param>
        /// <param name="iRow"></param>
        /// <param name="matImageToMat"></param>
        /// <returns></returns>
        private Mat GetEllipseMatDicom(int iRelativeAngle, double dEllipseLongAxis, double dEllipseMinorAxis, Point pCenterPoint, int iCol, int iRow, Mat matImageToMat)
        {
            // The same masking as GetEllipseMat. The difference lies in the caller, which passes
            // an angle and offsets for unturned tiles.
            Mat matEllipseMask = new Mat(256, 256, matImageToMat.Type(), Scalar.White);//全白图像用来抠图画椭圆

            OpenCvSharp.Point pCenter = new OpenCvSharp.Point(pCenterPoint.X - iCol, pCenterPoint.Y - iRow);//椭圆中心点

            OpenCvSharp.Size sEllipse = new OpenCvSharp.Size(dEllipseMinorAxis / 2, dEllipseLongAxis / 2);  //椭圆大小   
            Cv2.Ellipse(matEllipseMask, pCenter, sEllipse, iRelativeAngle, 0, 360, Scalar.Black, -1);   //黑圈黑色打马赛克

            // Outside the ellipse the saturated addition gives white, while inside the tile is
            // kept.
            Mat result = matImageToMat + matEllipseMask;

            return result;
        }
    }
}
