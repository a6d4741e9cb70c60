using BitMiracle.LibTiff.Classic;
using CommonClassLibrary;
using Dicom;
using Dicom.Imaging;
using Dicom.IO.Buffer;
using EvriZo.Common;
using EvriZo.ConverterProcess;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using QuavaRio;
using SliceInterface;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Point = System.Windows.Point;
using Image = System.Drawing.Image;

namespace EvriZo
{
    /// <summary>
    /// One row of the slide list and one job of the export queue. As it is, it exports the whole
    /// ROI of a slide; the mark converters derive from it and export the region of one mark.
    /// Level 1 is full size and each level halves it.
    /// </summary>
    class SlideConverter : PropertyChangedBaseClass
    {
        #region 玻片与标注信息
        public string strSlidePath;
        public string strSlideName;

        /// <summary>
        /// 标注类型 Rectangle、Ellipse、Polygon，整张玻片为 null
        /// </summary>
        public string strType;
        public Point pRatioLeftTop;
        public Point pRatioRightTop;
        public Point pRatioLeftBottom;
        public Point pRatioRightBottom;
        public double dMarkRatioWidth;
        public double dMarkRatioHeight;
        public Point pRatioCenter;
        public List<Point> listRatioPoints = new List<Point>();
        public int iSlideAngleWhenAdd;
        public float fSlideZoomWhenAdd;
        #endregion

        #region 导出设置
        // The starting values are index 0 of the row's combos.
        public string strExportZoom = "1";
        public float fPictureDpi = 96;
        public int iMarkBorderType = 0;
        public string strExportFormat;
        public string strState;

        private string _strExportFolderPath;
        public string strExportFolderPath
        {
            get { return _strExportFolderPath; }
            set
            {
                _strExportFolderPath = value;
                RaisePropertyChanged("strExportFolderPath");
            }
        }
        #endregion

        #region 导出过程
        public ZYPSlice zsSlide;
        public CancellationTokenSource ctsTokenSource;
        public int iNumber;
        public int iDefaultAngle;

        /// <summary>
        /// 用户选择的导出目录，再次开始时据此重建导出路径
        /// </summary>
        private string strExportBaseFolder;
        #endregion

        #region 队列
        /// <summary>
        /// Gives the queue its own copy, of the converter class of the mark type, waiting to start.
        /// </summary>
        public SlideConverter Clone()
        {
            SlideConverter scCopy;
            switch (strType)
            {
                case "Rectangle":
                    scCopy = new RectangleMarkConverter();
                    break;
                case "Ellipse":
                    scCopy = new EllipseMarkConverter();
                    break;
                case "Polygon":
                    scCopy = new PolygonMarkConverter();
                    break;
                default:
                    scCopy = new SlideConverter();
                    break;
            }
            foreach (FieldInfo fiItem in typeof(SlideConverter).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                fiItem.SetValue(scCopy, fiItem.GetValue(this));
            }
            scCopy.strState = GlobalVariable.listCurrentLanguage[154];      //"等待导出"
            return scCopy;
        }

        public void Stop()
        {
            if (ctsTokenSource != null)
            {
                ctsTokenSource.Cancel();
            }
        }
        #endregion

        #region 整张玻片导出
        /// <summary>
        /// 整张玻片导出 tiled tiff 或 zyp
        /// </summary>
        public virtual void Start(Grid gItemBox)
        {
            ExportSlide(gItemBox, ".tif");
        }

        /// <summary>
        /// 整张玻片导出 svs
        /// </summary>
        public virtual void StartSVS(Grid gItemBox)
        {
            ExportSlide(gItemBox, ".svs");
        }

        /// <summary>
        /// 整张玻片导出 dicom
        /// </summary>
        public virtual void DicomStart(Grid gItemBox)
        {
            ExportSlide(gItemBox, ".dcm");
        }

        /// <summary>
        /// Exports every tile of the ROI at the chosen zoom, or its level-1 tiles as a new zyp.
        /// </summary>
        private void ExportSlide(Grid gItemBox, string strExtension)
        {
            Label lState = gItemBox.FindName("lState") as Label;
            ProgressBar pbProgress = gItemBox.FindName("pbProgress") as ProgressBar;
            if (!OpenSlideForExport(lState, pbProgress))
            {
                return;
            }
            if (strExportFormat == "zyp")
            {
                GetSlideTileRange(1, out int iZYPWidth, out int iZYPHeight);
                zsSlide.CloseSlide();
                ExportZYPTask(0, iZYPWidth, 0, iZYPHeight, lState, pbProgress);
                return;
            }
            int iLevel = GetLevel(strExportZoom);
            GetSlideTileRange(iLevel, out int iWidth, out int iHeight);
            if (strExtension == ".dcm")
            {
                ExportDicomTask(iLevel, iWidth, iHeight, lState, pbProgress);
            }
            else
            {
                ExportTiledTask(strExtension, iLevel, iWidth, iHeight, lState, pbProgress);
            }
        }

        /// <summary>
        /// One DICOM file of all the tiles, added row by row, saved inside the export path.
        /// </summary>
        private void ExportDicomTask(int iLevel, int iWidth, int iHeight, Label lState, ProgressBar pbProgress)
        {
            int iTotalCount = iWidth * iHeight;
            int iDelta = (int)Math.Ceiling(iTotalCount / 100d * 4d);
            iNumber = 0;
            Task.Factory.StartNew(() =>
            {
                DicomOtherByteFragment dicomFragment = new DicomOtherByteFragment(DicomTag.PixelData);
                DicomFile dcmFile = new DicomFile();
                DicomDataset dataset = new DicomDataset();
                dataset.Add(DicomTag.SOPClassUID, DicomUID.VLWholeSlideMicroscopyImageStorage);
                dataset.Add(DicomTag.SeriesInstanceUID, DicomUID.Generate());
                dataset.Add(DicomTag.StudyInstanceUID, DicomUID.Generate());
                dataset.Add(DicomTag.InstanceNumber, iLevel + 1);
                dcmFile.FileMetaInfo.Add(DicomTag.MediaStorageSOPInstanceUID, DicomUID.Generate());
                ProduceDicom(iTotalCount, iWidth, iHeight, dcmFile, dataset, iLevel);
                for (int j = 0; j < iHeight; j++)
                {
                    for (int i = 0; i < iWidth; i++)
                    {
                        if (ctsTokenSource.Token.IsCancellationRequested)
                        {
                            ShowStopped(lState, pbProgress);
                            return;
                        }
                        try
                        {
                            dicomFragment.Fragments.Add(new MemoryByteBuffer(GetExportTile(iLevel, i, j)));
                            ShowProgress(++iNumber, iTotalCount, iDelta, lState, pbProgress);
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
                dataset.Add(dicomFragment);
                dcmFile.Dataset.Add(dataset);
                Directory.CreateDirectory(strExportFolderPath);
                dcmFile.Save(strExportFolderPath + "\\" + strSlideName + "_" + iLevel.ToString() + ".dcm");
                zsSlide.CloseSlide();
            });
        }

        /// <summary>
        /// Opens the slide and shows the running state, as the mark converters do before an export.
        /// </summary>
        private bool OpenSlideForExport(Label lState, ProgressBar pbProgress)
        {
            GetDefaultAngle();
            if (zsSlide == null)
            {
                zsSlide = new ZYPSlice();
            }
            if (!zsSlide.OpenSlide(strSlidePath))
            {
                MessageBox.Show(GlobalVariable.listCurrentLanguage[149] + "，" + GlobalVariable.listCurrentLanguage[150] + "!");    //"切片异常"  //"加载失败"
                strState = GlobalVariable.listCurrentLanguage[150];
                lState.Content = strState;
                return false;
            }
            strState = GlobalVariable.listCurrentLanguage[151];                                                                //"导出中..."
            lState.Content = strState;
            pbProgress.Visibility = Visibility.Visible;
            CreateExportDirectory();
            ctsTokenSource = new CancellationTokenSource();
            zsSlide.GetSliceInfo();
            return true;
        }

        /// <summary>
        /// Counts the tiles that hold the ROI at a level. The ROI starts part way into its first
        /// tile, by the offset SvsPointOffsetOnLevel gives for that level.
        /// </summary>
        private void GetSlideTileRange(int iLevel, out int iWidth, out int iHeight)
        {
            SvsPointOffsetOnLevel spoOffset = new SvsPointOffsetOnLevel(iLevel, zsSlide, zsSlide.iMaxLevel);
            double dZoomRatio = 1d / Math.Pow(2, iLevel - 1);
            iWidth = (int)Math.Ceiling((spoOffset.getXOffset(iLevel) + zsSlide.iROIWidth * 256 * dZoomRatio) / 256);
            iHeight = (int)Math.Ceiling((spoOffset.getYOffset(iLevel) + zsSlide.iROIHeight * 256 * dZoomRatio) / 256);
        }

        private void ExportTiledTask(string strExtension, int iLevel, int iWidth, int iHeight, Label lState, ProgressBar pbProgress)
        {
            int iTotalCount = iWidth * iHeight;
            int iDelta = (int)Math.Ceiling(iTotalCount / 100d * 4d);
            int iIndex = 0;
            Task.Factory.StartNew(() =>
            {
                using (Tiff tTiff = Tiff.Open(strExportFolderPath + strExtension, "w"))
                {
                    if (strExtension == ".svs")
                    {
                        ProduceSVS(tTiff, iWidth, iHeight);
                    }
                    else
                    {
                        ProduceTiff(tTiff, iWidth, iHeight);
                    }
                    for (int j = 0; j < iHeight; j++)
                    {
                        for (int i = 0; i < iWidth; i++)
                        {
                            if (ctsTokenSource.Token.IsCancellationRequested)
                            {
                                tTiff.Close();
                                File.Delete(strExportFolderPath + strExtension);
                                ShowStopped(lState, pbProgress);
                                return;
                            }
                            try
                            {
                                byte[] btTile = GetExportTile(iLevel, i, j);
                                tTiff.WriteRawTile(tTiff.ComputeTile(i * 256, j * 256, 0, 0), btTile, btTile.Length);
                                ShowProgress(++iIndex, iTotalCount, iDelta, lState, pbProgress);
                            }
                            catch
                            {
                                // A failed tile ends the export as failed, and no file with a gap is left.
                                if (EndFailedExport(iIndex, iTotalCount, tTiff, strExportFolderPath + strExtension, lState, pbProgress))
                                {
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

        private byte[] GetExportTile(int iLevel, int iX, int iY)
        {
            using (Image imgTile = zsSlide.GetTileImageForExport(iLevel, 0, iX, iY))
            using (Mat matTile = BitmapConverter.ToMat(new Bitmap(imgTile)))
            {
                return matTile.ToBytes(".jpeg");
            }
        }

        private void ShowProgress(int iIndex, int iTotalCount, int iDelta, Label lState, ProgressBar pbProgress)
        {
            pbProgress.Dispatcher.Invoke(new Action(() =>
            {
                if (iIndex == iTotalCount)
                {
                    strState = GlobalVariable.listCurrentLanguage[153];  //"导出完成"
                    pbProgress.Value = 100;
                    lState.Content = strState;
                    pbProgress.Visibility = Visibility.Hidden;
                }
                else if (iIndex % iDelta == 0)
                {
                    float fPercent = iIndex * 100 / iTotalCount;
                    lState.Content = fPercent.ToString() + '%';
                    pbProgress.Value = fPercent;
                }
            }));
        }

        /// <summary>
        /// Ends an export whose tile failed: the unfinished file, if any, is closed and deleted and
        /// the row shows the failed state. Once every tile is done, an error comes from the next job
        /// that this one starts, so the export goes on to finish and false is returned.
        /// </summary>
        protected bool EndFailedExport(int iDone, int iTotalCount, Tiff tTiff, string strFile, Label lState, ProgressBar pbProgress)
        {
            if (iDone == iTotalCount)
            {
                return false;
            }
            if (tTiff != null)
            {
                tTiff.Close();
                File.Delete(strFile);
            }
            ShowStopped(lState, pbProgress, 150);
            return true;
        }

        /// <summary>
        /// Shows the stopped state, or the failed one (150) when a tile fails, closes the slide and
        /// cuts the export path back to the folder, as the mark converters do on cancel.
        /// </summary>
        protected void ShowStopped(Label lState, ProgressBar pbProgress, int iState = 152)
        {
            strState = GlobalVariable.listCurrentLanguage[iState];          //"停止导出" or "加载失败"
            pbProgress.Dispatcher.Invoke(new Action(() =>
            {
                pbProgress.Value = 0;
                lState.Content = strState;
                pbProgress.Visibility = Visibility.Hidden;
            }));
            zsSlide.CloseSlide();
            strExportFolderPath = strExportBaseFolder;
        }
        #endregion

        #region 转换者共用方法
        /// <summary>
        /// Tiles turn only in quarter turns, so the angle the mark was added at is rounded to the
        /// nearest one; a whole slide keeps 0.
        /// </summary>
        public RotateFlipType GetDefaultAngle()
        {
            iDefaultAngle = PublicMethods.RemainderAngle((int)Math.Round(iSlideAngleWhenAdd / 90d) * 90, 360);
            switch (iDefaultAngle)
            {
                case 90:
                    return RotateFlipType.Rotate90FlipNone;
                case 180:
                    return RotateFlipType.Rotate180FlipNone;
                case 270:
                    return RotateFlipType.Rotate270FlipNone;
                default:
                    return RotateFlipType.RotateNoneFlipNone;
            }
        }

        /// <summary>
        /// "1" is level 1 and "1/n" is level log2(n) + 1; "1/8" gives 4.
        /// </summary>
        public int GetLevel(string strZoom)
        {
            int iPos = strZoom.IndexOf('/');
            if (iPos < 0)
            {
                return 1;
            }
            return (int)Math.Round(Math.Log(double.Parse(strZoom.Substring(iPos + 1)), 2)) + 1;
        }

        /// <summary>
        /// Makes sure the chosen folder exists and points the export path at the slide name in it:
        /// the exports add ".tif", ".svs" or ".zyp", and DICOM is saved inside it.
        /// </summary>
        public void CreateExportDirectory()
        {
            if (strExportBaseFolder == null)
            {
                strExportBaseFolder = strExportFolderPath;
            }
            Directory.CreateDirectory(strExportBaseFolder);
            strExportFolderPath = strExportBaseFolder + "\\" + strSlideName;
        }

        /// <summary>
        /// Sets up a tiled TIFF for 256-pixel JPEG tiles written raw (YCbCr, 2x2 subsampled, as
        /// OpenCV encodes them), at the picture DPI. A quarter turn swaps columns and rows.
        /// </summary>
        public void ProduceTiff(Tiff tTiff, int iWidth, int iHeight)
        {
            bool bTurned = iDefaultAngle / 90 % 2 == 1;
            tTiff.SetField(TiffTag.IMAGEWIDTH, (bTurned ? iHeight : iWidth) * 256);
            tTiff.SetField(TiffTag.IMAGELENGTH, (bTurned ? iWidth : iHeight) * 256);
            tTiff.SetField(TiffTag.TILEWIDTH, 256);
            tTiff.SetField(TiffTag.TILELENGTH, 256);
            tTiff.SetField(TiffTag.BITSPERSAMPLE, 8);
            tTiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
            tTiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            tTiff.SetField(TiffTag.COMPRESSION, Compression.JPEG);
            tTiff.SetField(TiffTag.PHOTOMETRIC, Photometric.YCBCR);
            tTiff.SetField(TiffTag.YCBCRSUBSAMPLING, 2, 2);
            tTiff.SetField(TiffTag.XRESOLUTION, fPictureDpi);
            tTiff.SetField(TiffTag.YRESOLUTION, fPictureDpi);
            tTiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
        }

        /// <summary>
        /// An SVS is the same tiled TIFF whose description gives the magnification and the
        /// micrometres per pixel of the exported level.
        /// </summary>
        public void ProduceSVS(Tiff tTiff, int iWidth, int iHeight)
        {
            ProduceTiff(tTiff, iWidth, iHeight);
            double dLevelScale = Math.Pow(2, GetLevel(strExportZoom) - 1);
            tTiff.SetField(TiffTag.IMAGEDESCRIPTION, string.Format(CultureInfo.InvariantCulture,
                "Aperio Image Library v10.0.0\r\n{0}x{1} (256x256) JPEG/RGB Q=95|AppMag = {2}|MPP = {3}",
                tTiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), tTiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt(), zsSlide.dMaxActualZoom / dLevelScale, zsSlide.dSizePerPixel * dLevelScale));
        }

        /// <summary>
        /// One 256 x 256 JPEG frame per tile; TILED_FULL means the frames fill the total pixel
        /// matrix row by row, the order in which the converters add them.
        /// </summary>
        public void ProduceDicom(int iTotalCount, int iWidth, int iHeight, DicomFile dcmFile, DicomDataset dataset, int iInterfaceLevel)
        {
            string strSpacing = (zsSlide.dSizePerPixel * Math.Pow(2, iInterfaceLevel - 1) / 1000).ToString("0.##########", CultureInfo.InvariantCulture);
            dcmFile.FileMetaInfo.Add(DicomTag.TransferSyntaxUID, DicomUID.JPEGProcess1);
            dataset.Add(DicomTag.Modality, "SM");
            dataset.Add(DicomTag.DimensionOrganizationType, "TILED_FULL");
            dataset.Add(DicomTag.NumberOfFrames, iTotalCount);
            dataset.Add<ushort>(DicomTag.Rows, 256);
            dataset.Add<ushort>(DicomTag.Columns, 256);
            dataset.Add(DicomTag.TotalPixelMatrixColumns, (uint)iWidth * 256);
            dataset.Add(DicomTag.TotalPixelMatrixRows, (uint)iHeight * 256);
            dataset.Add<ushort>(DicomTag.SamplesPerPixel, 3);
            dataset.Add(DicomTag.PhotometricInterpretation, PhotometricInterpretation.YbrFull422.Value);
            dataset.Add<ushort>(DicomTag.PlanarConfiguration, 0);
            dataset.Add<ushort>(DicomTag.BitsAllocated, 8);
            dataset.Add<ushort>(DicomTag.BitsStored, 8);
            dataset.Add<ushort>(DicomTag.HighBit, 7);
            dataset.Add<ushort>(DicomTag.PixelRepresentation, 0);
            dataset.Add(DicomTag.PixelSpacing, strSpacing, strSpacing);
        }

        /// <summary>
        /// Writes a new .zyp of the region from level-1 tile iLeft, iTop (counted from the ROI)
        /// up to iRight, iBottom, moved to start at tile 0, 0. Each level above is made of the
        /// level below halved, up to level 9 and one tile, and the preview has one pixel a tile.
        /// </summary>
        public void ExportZYPTask(int iLeft, int iRight, int iTop, int iBottom, Label lState, ProgressBar pbProgress)
        {
            int iWidth = iRight - iLeft;
            int iHeight = iBottom - iTop;
            // The last step is the writing of the index, so the job ends only once the file is whole.
            int iTotalCount = iWidth * iHeight + 1;
            int iDelta = (int)Math.Ceiling(iTotalCount / 100d * 4d);
            string strZYPPath = strExportFolderPath + ".zyp";
            DorlaZa dzSource = new DorlaZa();
            DorlaZa dzTarget = new DorlaZa();
            int iIndex = 0;
            Task.Factory.StartNew(() =>
            {
                dzSource.OpenSlice(strSlidePath);
                Rectangle rectROI = dzSource.GetThumbnailROI();
                dzTarget.CreateSlice(strZYPPath, "1.10");
                Dictionary<System.Drawing.Point, byte[]> dicTiles = new Dictionary<System.Drawing.Point, byte[]>();
                for (int j = 0; j < iHeight; j++)
                {
                    for (int i = 0; i < iWidth; i++)
                    {
                        if (ctsTokenSource.Token.IsCancellationRequested)
                        {
                            dzSource.CloseSlice();
                            dzTarget.CloseSlice();
                            File.Delete(strZYPPath);
                            ShowStopped(lState, pbProgress);
                            return;
                        }
                        byte[] btTile = dzSource.GetTileMS(1, 0, rectROI.Left + iLeft + i, rectROI.Top + iTop + j).ToArray();
                        dzTarget.AddSliceData("0,1," + i + "," + j, btTile, true);
                        dicTiles[new System.Drawing.Point(i, j)] = btTile;
                        ShowProgress(++iIndex, iTotalCount, iDelta, lState, pbProgress);
                    }
                }

                int iLevel = 1;
                int iLevelWidth = iWidth;
                int iLevelHeight = iHeight;
                while (iLevel < 9 || iLevelWidth > 1 || iLevelHeight > 1)
                {
                    iLevel++;
                    iLevelWidth = (iLevelWidth + 1) / 2;
                    iLevelHeight = (iLevelHeight + 1) / 2;
                    Dictionary<System.Drawing.Point, byte[]> dicLevelTiles = new Dictionary<System.Drawing.Point, byte[]>();
                    for (int j = 0; j < iLevelHeight; j++)
                    {
                        for (int i = 0; i < iLevelWidth; i++)
                        {
                            byte[] btTile = HalveTiles(dicTiles, i, j);
                            dzTarget.AddSliceData("0," + iLevel + "," + i + "," + j, btTile, true);
                            dicLevelTiles[new System.Drawing.Point(i, j)] = btTile;
                        }
                    }
                    dicTiles = dicLevelTiles;
                }

                // The top tile holds the whole region in its top-left corner, 256 / 2^(level-1) pixels a tile.
                using (Image imgTop = Image.FromStream(new MemoryStream(dicTiles[new System.Drawing.Point(0, 0)])))
                using (Bitmap bmpPreview = new Bitmap(iWidth, iHeight))
                using (Graphics gPreview = Graphics.FromImage(bmpPreview))
                using (MemoryStream msPreview = new MemoryStream())
                {
                    float fTilePixels = 256f / (float)Math.Pow(2, iLevel - 1);
                    gPreview.DrawImage(imgTop, new RectangleF(0, 0, iWidth, iHeight), new RectangleF(0, 0, iWidth * fTilePixels, iHeight * fTilePixels), GraphicsUnit.Pixel);
                    bmpPreview.Save(msPreview, ImageFormat.Jpeg);
                    dzTarget.AddSliceData("Preview", msPreview.ToArray(), false);
                }
                if (dzSource.GetSlideInfo().ContainsKey("Barcode"))
                {
                    dzTarget.AddSliceData("Barcode", dzSource.GetBarcodeByte(), false);
                }

                Dictionary<string, string> dicNewSliceInfo = new Dictionary<string, string>(dzSource.GetSlideInfo()["SliceInfo"].dicSectionInfo);
                dicNewSliceInfo["SliceVersion"] = "1.10";
                dicNewSliceInfo["ROILeft"] = "0";
                dicNewSliceInfo["ROITop"] = "0";
                dicNewSliceInfo["ROIRight"] = iWidth.ToString();
                dicNewSliceInfo["ROIBottom"] = iHeight.ToString();
                dicNewSliceInfo["ScanMode"] = "0";
                dicNewSliceInfo["FlatNum"] = "1";
                dzSource.CloseSlice();
                dzTarget.EndSlice(dicNewSliceInfo);
                ShowProgress(++iIndex, iTotalCount, iDelta, lState, pbProgress);
            }).ContinueWith(tExport =>
            {
                // A failed tile ends the export as failed, and no unfinished file is left. An error
                // from the last step, which starts the next job, leaves the finished file.
                dzSource.CloseSlice();
                dzTarget.CloseSlice();
                if (iIndex != iTotalCount)
                {
                    File.Delete(strZYPPath);
                    ShowStopped(lState, pbProgress, 150);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// The tile at iX, iY of the next level: the four tiles under it halved, white where the
        /// region ends.
        /// </summary>
        private static byte[] HalveTiles(Dictionary<System.Drawing.Point, byte[]> dicTiles, int iX, int iY)
        {
            using (Bitmap bmpTile = new Bitmap(256, 256))
            using (Graphics gTile = Graphics.FromImage(bmpTile))
            using (MemoryStream msTile = new MemoryStream())
            {
                gTile.Clear(System.Drawing.Color.White);
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        if (dicTiles.TryGetValue(new System.Drawing.Point(iX * 2 + i, iY * 2 + j), out byte[] btTile))
                        {
                            using (Image imgTile = Image.FromStream(new MemoryStream(btTile)))
                            {
                                gTile.DrawImage(imgTile, new Rectangle(i * 128, j * 128, 128, 128));
                            }
                        }
                    }
                }
                bmpTile.Save(msTile, ImageFormat.Jpeg);
                return msTile.ToArray();
            }
        }
        #endregion
    }
}
