/*
 * Exports the part of a slide that lies inside a polygon as a tiled TIFF, an SVS or a DICOM file,
 * and turns everything outside the polygon white. Each Start method opens the slide. GetBounding
 * then finds the tile rectangle that encloses the polygon at the export level and stores the
 * polygon's pixel vertices in listNewPoint. A background task reads each tile of that rectangle,
 * turns it for TIFF and SVS, masks it through GetPolygonMat and writes it as a JPEG tile or DICOM
 * fragment, handling cancel, progress and failure per tile. Start can instead pass level-1 bounds
 * to the ZYP export.
 */
using BitMiracle.LibTiff.Classic;
using Dicom;
using Dicom.Imaging;
using Dicom.IO.Buffer;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Image = System.Drawing.Image;

namespace EvriZo
{
    internal class PolygonMarkConverter : SlideConverter
    {
        /// <summary>
        /// Set by GetBounding and read for every tile. The first four entries are the rectangle's
        /// corners, added in the order lt, rt, lb, rb. The rest are the polygon's vertices in
        /// pixels from the rectangle's top-left, already turned for TIFF and SVS output. Each
        /// GetBounding call replaces the whole list.
        /// </summary>
        List<Point> listNewPoint = new List<Point>();

        /// <summary>
        /// Finds the tile indices at iInterfaceLevel that cover every point in listRatioPoints,
        /// with left and top inclusive and right and bottom exclusive, and fills listNewPoint. The
        /// ratio points are fractions of the ROI, whose pixel size is its tile count times 256. An
        /// empty listRatioPoints makes Min throw InvalidOperationException.
        /// </summary>
        private void GetBounding(int iInterfaceLevel, ref int iLeft, ref int iTop, ref int iRight, ref int iBottom)
        {
            List<double> listPointx = new List<double>();
            List<double> listPointy = new List<double>();

            foreach (Point pt in listRatioPoints)
            {
                listPointx.Add(pt.X);
                listPointy.Add(pt.Y);
            }

            double xMin = listPointx.Min();
            double yMin = listPointy.Min();
            double xMax = listPointx.Max();
            double yMax = listPointy.Max();

            // Full-resolution ROI size in pixels, from its size in 256-pixel tiles; the ratio
            // below scales it to the level (1 at level 1, 0.5 at level 2, 0.25 at level 3).
            Size szSlide = new Size(zsSlide.iROIWidth * 256, zsSlide.iROIHeight * 256);

            //缩放比
            double ratio = 1 / Math.Pow(2, (iInterfaceLevel - 1));

            //截取原瓦片到该左上角那个瓦片的偏移量
            double tlx = zsSlide.iROITopLeftX * ratio;
            // The ROI origin is counted in tiles, so scaled to this level it can land inside a
            // tile, and the fractional part times 256 is its pixel offset there. Example: origin x
            // 3 at level 2 gives 3 × 0.5 = 1.5, so the offset is 0.5 × 256 = 128 pixels.
            tlx = (tlx - (int)tlx) * 256;
            double tly = zsSlide.iROITopLeftY * ratio;
            tly = (tly - (int)tly) * 256;

            // Polygon extent in pixels at this level, counted from the start of the tile that
            // holds the scaled ROI origin.
            double left = szSlide.Width * xMin * ratio + tlx;
            double top = szSlide.Height * yMin * ratio + tly;

            double right = szSlide.Width * xMax * ratio + tlx;
            double bottom = szSlide.Height * yMax * ratio + tly;

            // Floor and ceiling widen the extent to whole tiles. Example: an ROI 10 tiles wide
            // (2560 px) at level 1 with no offset and x from 0.1 to 0.45 gives left 256 and right
            // 1152. That makes iLeft 1 and iRight 5 (4.5 rounded up), so tiles 1 to 4 are
            // exported.
            iLeft = (int)Math.Floor(left / 256);
            iTop = (int)Math.Floor(top / 256);
            iRight = (int)Math.Ceiling(right / 256);
            iBottom = (int)Math.Ceiling(bottom / 256);

            // Pixel edges of the tile rectangle; dWidth and dHeight are its size and are the
            // lengths used to turn the points below.
            double dLeft = iLeft * 256;
            double dTop = iTop * 256;
            double dRight = iRight * 256;
            double dBottom = iBottom * 256;

            double dWidth = dRight - dLeft;
            double dHeight = dBottom - dTop;

            // Moves the origin to the rectangle's top-left tile corner, the same frame from which
            // GetPolygonMat later subtracts each tile's iCol and iRow.
            left -= dLeft;
            top -= dTop;
            right -= dLeft;
            bottom -= dTop;

            Point lt = new Point(left, top);
            Point rt = new Point(right, top);
            Point lb = new Point(left, bottom);
            Point rb = new Point(right, bottom);

            // The four corners lead the list; GetPolygonMat starts reading at index 4, so the
            // polygon's own vertices must come after them.
            List<Point> listPixelPoint = new List<Point>() { lt, rt, lb, rb };

            foreach (Point pt in listRatioPoints)
            {
                Point ptnew = new Point();
                // Same mapping as the extent above, so each vertex ends up in pixels from the
                // rectangle's top-left.
                ptnew.X = pt.X * szSlide.Width * ratio + tlx - dLeft;
                ptnew.Y = pt.Y * szSlide.Height * ratio + tly - dTop;
                listPixelPoint.Add(ptnew);
            }

            // DICOM tiles are written unturned, so the points for that format stay as they are.
            if (strExportFormat == "dicom")
            {
                listNewPoint = listPixelPoint;
            }
            else
            {
                // Rotates the points with the same quarter-turn as the tiles. For 90 degrees, (x,
                // y) becomes (height - y, x).
                // The turned points replace those of an earlier call, as the other cases do.
                listNewPoint = new List<Point>();
                switch (iDefaultAngle / 90 % 4)
                {
                    case 0:
                        listNewPoint = listPixelPoint;
                        break;
                    case 1:
                        foreach (Point pt in listPixelPoint)
                        {
                            Point pNew = new Point(dHeight - pt.Y, pt.X);
                            listNewPoint.Add(pNew);
                        }
                        break;
                    case 2:
                        foreach (Point pt in listPixelPoint)
                        {
                            Point pNew = new Point(dWidth - pt.X, dHeight - pt.Y);
                            listNewPoint.Add(pNew);
                        }
                        break;
                    // For 270 degrees, (x, y) becomes (y, width - x). For odd quarter-turns the
                    // rectangle's width and height swap, matching the tile placement in
                    // SlideSavePolygonTiff.
                    case 3:
                        foreach (Point pt in listPixelPoint)
                        {
                            Point pNew = new Point(pt.Y, dWidth - pt.X);
                            listNewPoint.Add(pNew);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Entry for TIFF and ZYP export. It opens the slide, sets up the UI and the export folder,
        /// finds the polygon's tile rectangle at the export level and starts the matching export,
        /// then returns while that runs. If the slide fails to open, a message is shown, the state
        /// label is set and nothing is exported.
        /// </summary>
        public override void Start(Grid gItemBox)
        {
            // frtType turns each tile image, while GetBounding turns the points by iDefaultAngle;
            // both must describe the same turn or the mask lands on the wrong pixels.
            RotateFlipType frtType = GetDefaultAngle();

            // The item box must hold a Label named lState and a ProgressBar named pbProgress,
            // because the later Content and Visibility writes use them directly.
            Label lState = gItemBox.FindName("lState") as Label;
            ProgressBar pbProgress = gItemBox.FindName("pbProgress") as ProgressBar;

            // An existing slide object is reused; one is made only when none exists yet.
            if (zsSlide == null)
            {
                zsSlide = new SliceInterface.ZYPSlice();
            }

            if (!zsSlide.OpenSlide(strSlidePath))
            {
                System.Windows.MessageBox.Show(Common.GlobalVariable.listCurrentLanguage[149] + "，" + Common.GlobalVariable.listCurrentLanguage[150] + "!");
                strState = Common.GlobalVariable.listCurrentLanguage[150];
                lState.Content = strState;
            }
            else
            {
                strState = Common.GlobalVariable.listCurrentLanguage[151];
                lState.Content = strState;
                pbProgress.Visibility = System.Windows.Visibility.Visible;
                CreateExportDirectory();
                // Each run gets a new token source, so a cancel left from an earlier export does
                // not stop this one; the worker checks it before every tile.
                ctsTokenSource = new CancellationTokenSource();
                zsSlide.GetSliceInfo();

                // GetBounding reads zsSlide's ROI fields and is called here after OpenSlide and
                // GetSliceInfo.
                int iLevel = GetLevel(strExportZoom);

                int iLeft = 0;
                int iTop = 0;
                int iRight = 0;
                int iBottom = 0;
                GetBounding(iLevel, ref iLeft, ref iTop, ref iRight, ref iBottom);

                // A format other than these two exports nothing here, even though the progress bar
                // was made visible.
                if (strExportFormat == "tiled tiff")
                {
                    ExportTiffTask(iLeft, iRight, iTop, iBottom, iLevel, lState, pbProgress, frtType);
                }
                else if (strExportFormat == "zyp")
                {
                    int iNewleft = 0;
                    int iNewTop = 0;
                    int iNewRight = 0;
                    int iNewBottom = 0;
                    // The native format is cut at level 1, so the bounds are computed again for
                    // full resolution.
                    GetBounding( 1, ref iNewleft, ref iNewTop, ref iNewRight, ref iNewBottom);

                    zsSlide.CloseSlide();
                    ExportZYPTask(iNewleft, iNewRight, iNewTop, iNewBottom, lState, pbProgress);
                }               
            }
        }

        /// <summary>
        /// Writes the rectangle's tiles to strExportFolderPath plus .tif on a background task and
        /// returns at once. Tiles are visited column by column, which is fine because each one is
        /// written at its own computed tile index.
        /// </summary>
        private void ExportTiffTask(int iLeft, int iRight, int iTop, int iBottom, int iInterfaceLevel, Label lState, ProgressBar pbProgress, RotateFlipType frtType)
        {
            int iWidth = iRight - iLeft;
            int iHeight = iBottom - iTop;

            int iTotalCount = iWidth * iHeight;
            // Progress is shown about every 4 percent. With 250 tiles, 250 / 100 × 4 = 10, so
            // every tenth tile updates; any count under 25 rounds up to 1 and updates every tile.
            int iDelta = (int)Math.Ceiling((double)iTotalCount / 100 * 4);
            int iIndex = 0;

            Task.Factory.StartNew(() =>
            {
                using (Tiff tTiff = Tiff.Open(strExportFolderPath + ".tif", "w"))
                {
                    // iWidth and iHeight passed here are counts of tiles, not pixels.
                    ProduceTiff(tTiff, iWidth, iHeight);

                    for (int iX = iLeft; iX < iRight; iX++)
                    {
                        for (int iY = iTop; iY < iBottom; iY++)
                        {
                            try
                            {
                                // On cancel the task resets the UI, closes and deletes the partial
                                // file, and cuts strExportFolderPath back to the text before its
                                // last backslash. It then closes the slide and ends.
                                if (ctsTokenSource.Token.IsCancellationRequested)
                                {
                                    strState = Common.GlobalVariable.listCurrentLanguage[152];
                                    pbProgress.Dispatcher.Invoke(new Action(() =>
                                    {
                                        pbProgress.Value = 0;
                                        lState.Content = strState;
                                        pbProgress.Visibility = Visibility.Collapsed;
                                    }));

                                    tTiff.Close();
                                    File.Delete(strExportFolderPath + ".tif");
                                    strExportFolderPath = strExportFolderPath.Substring(0, strExportFolderPath.LastIndexOf("\\"));
                                    zsSlide.CloseSlide();
                                    return;
                                }

                                using (Image imgTile = zsSlide.GetTileImageForExport(iInterfaceLevel, 0, iX, iY))
                                {
                                    // The tile is turned in place before masking, so it lines up
                                    // with the turned points in listNewPoint.
                                    imgTile.RotateFlip(frtType);

                                    SlideSavePolygonTiff(tTiff, iX, iY, iTop, iLeft, iRight, iBottom, imgTile);
                                }

                                iIndex++;
                                // Dispatcher.Invoke runs the update on the UI thread and blocks
                                // this worker until it finishes, so the iIndex read inside is this
                                // tile's count.
                                pbProgress.Dispatcher.Invoke(new Action(() =>
                                {
                                    if (iIndex == iTotalCount)
                                    {
                                        strState = Common.GlobalVariable.listCurrentLanguage[153];
                                        pbProgress.Value = 100;
                                        lState.Content = strState;
                                        pbProgress.Visibility = Visibility.Collapsed;
                                    }
                                    else
                                    {
                                        if (iIndex % iDelta == 0)
                                        {
                                            // The integer division happens before the float
                                            // conversion: 10 of 250 gives 4, and 7 of 250 gives 2,
                                            // not 2.8.
                                            float fPercent = iIndex * 100 / iTotalCount;
                                            lState.Content = fPercent.ToString() + "%";
                                            pbProgress.Value = fPercent;
                                        }
                                    }
                                }));
                            }
                            catch
                            {
                                // A failed tile ends the export as failed, and no file with a gap is left.
                                if (EndFailedExport(iIndex, iTotalCount, tTiff, strExportFolderPath + ".tif", lState, pbProgress))
                                {
                                    // Returning ends the task; when EndFailedExport returns false,
                                    // the loop instead goes on to the next tile.
                                    return;
                                }
                            }
                        }
                    }

                    // The using block disposes the file as well; the slide is closed only after
                    // the tile loop has finished.
                    tTiff.Close();
                    zsSlide.CloseSlide();
                }
            });
        }

        /// <summary>
        /// Masks one tile and writes it into the TIFF at the pixel position it takes after the
        /// turn. iRight and iBottom are exclusive, hence the minus 1 when counting from those
        /// edges.
        /// </summary>
        private void SlideSavePolygonTiff(Tiff tTiff, int iX, int iY, int iTop, int iLeft, int iRight, int iBottom, Image imgTile)
        {
            int iCol = 0;
            int iRow = 0;
            // Example for 90 degrees with columns 1 to 5 and rows 2 to 5: the top-left tile (iX 1,
            // iY 2) goes to column (5 - 1 - 2) × 256 = 512, row 0. That is the right edge of the
            // turned image, which is three tiles wide.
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

            var bmpTile = new Bitmap(imgTile);
            // Copies the turned tile into a 3-channel OpenCV mat for masking.
            Mat matImageToMat = new Mat(bmpTile.Width, bmpTile.Height, MatType.CV_8UC3);
            BitmapConverter.ToMat(bmpTile, matImageToMat);

            // iCol and iRow move the polygon from rectangle coordinates into this tile's own
            // coordinates.
            Mat matDrawing = GetPolygonMat(listNewPoint, iCol, iRow, matImageToMat);
            // The bytes are JPEG; WriteRawTile stores them as they are, so the file's compression
            // setup must be JPEG.
            var btTile = matDrawing.ToBytes(".jpeg");
            bmpTile.Dispose();
            matImageToMat.Dispose();
            matDrawing.Dispose();

            // ComputeTile maps the tile's top-left pixel to its index in the file, and
            // WriteRawTile stores the JPEG bytes at that index.
            int iTileNum = tTiff.ComputeTile(iCol, iRow, 0, 0);
            tTiff.WriteRawTile(iTileNum, btTile, btTile.Length);
        }

        /// <summary>
        /// Same setup as Start, but it always exports an SVS file at the chosen level.
        /// </summary>
        public override void StartSVS(Grid gItemBox)
        {
            RotateFlipType frtType = GetDefaultAngle();

            Label lState = gItemBox.FindName("lState") as Label;
            ProgressBar pbProgress = gItemBox.FindName("pbProgress") as ProgressBar;

            if (zsSlide == null)
            {
                zsSlide = new SliceInterface.ZYPSlice();
            }

            if (!zsSlide.OpenSlide(strSlidePath))
            {
                System.Windows.MessageBox.Show(Common.GlobalVariable.listCurrentLanguage[149] + "，" + Common.GlobalVariable.listCurrentLanguage[150] + "!");
                strState = Common.GlobalVariable.listCurrentLanguage[150];
                lState.Content = strState;
            }
            else
            {
                strState = Common.GlobalVariable.listCurrentLanguage[151];
                lState.Content = strState;
                pbProgress.Visibility = System.Windows.Visibility.Visible;
                CreateExportDirectory();
                ctsTokenSource = new CancellationTokenSource();
                zsSlide.GetSliceInfo();

                int iLevel = GetLevel(strExportZoom);

                int iLeft = 0;
                int iTop = 0;
                int iRight = 0;
                int iBottom = 0;
                GetBounding(iLevel, ref iLeft, ref iTop, ref iRight, ref iBottom);

                ExportSVSTask(iLeft, iRight, iTop, iBottom, iLevel, lState, pbProgress, frtType);
            }
        }

        /// <summary>
        /// Same loop, cancel, progress and failure handling as ExportTiffTask, but it writes to
        /// strExportFolderPath plus .svs in the layout set by ProduceSVS.
        /// </summary>
        private void ExportSVSTask(int iLeft, int iRight, int iTop, int iBottom, int iInterfaceLevel, Label lState, ProgressBar pbProgress, RotateFlipType frtType)
        {
            int iWidth = iRight - iLeft;
            int iHeight = iBottom - iTop;

            int iTotalCount = iWidth * iHeight;
            int iDelta = (int)Math.Ceiling((double)iTotalCount / 100 * 4);
            int iIndex = 0;

            Task.Factory.StartNew(() =>
            {
                using (Tiff tTiff = Tiff.Open(strExportFolderPath + ".svs", "w"))
                {
                    ProduceSVS(tTiff, iWidth, iHeight);

                    for (int iX = iLeft; iX < iRight; iX++)
                    {
                        for (int iY = iTop; iY < iBottom; iY++)
                        {
                            try
                            {
                                if (ctsTokenSource.Token.IsCancellationRequested)
                                {
                                    strState = Common.GlobalVariable.listCurrentLanguage[152];
                                    pbProgress.Dispatcher.Invoke(new Action(() =>
                                    {
                                        pbProgress.Value = 0;
                                        lState.Content = strState;
                                        pbProgress.Visibility = Visibility.Collapsed;
                                    }));

                                    tTiff.Close();
                                    File.Delete(strExportFolderPath + ".svs");
                                    strExportFolderPath = strExportFolderPath.Substring(0, strExportFolderPath.LastIndexOf("\\"));
                                    zsSlide.CloseSlide();
                                    return;
                                }

                                using (Image imgTile = zsSlide.GetTileImageForExport(iInterfaceLevel, 0, iX, iY))
                                {
                                    imgTile.RotateFlip(frtType);

                                    SlideSavePolygonSVS(tTiff, iX, iY, iTop, iLeft, iRight, iBottom, imgTile);
                                }

                                iIndex++;
                                pbProgress.Dispatcher.Invoke(new Action(() =>
                                {
                                    if (iIndex == iTotalCount)
                                    {
                                        strState = Common.GlobalVariable.listCurrentLanguage[153];
                                        pbProgress.Value = 100;
                                        lState.Content = strState;
                                        pbProgress.Visibility = Visibility.Collapsed;
                                    }
                                    else
                                    {
                                        if (iIndex % iDelta == 0)
                                        {
                                            float fPercent = iIndex * 100 / iTotalCount;
                                            lState.Content = fPercent.ToString() + "%";
                                            pbProgress.Value = fPercent;
                                        }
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

                    tTiff.Close();
                    zsSlide.CloseSlide();
                }
            });
        }

        /// <summary>
        /// Same placement, masking and raw JPEG tile write as SlideSavePolygonTiff, so the file set
        /// up by ProduceSVS must also expect JPEG tiles.
        /// </summary>
        private void SlideSavePolygonSVS(Tiff tTiff, int iX, int iY, int iTop, int iLeft, int iRight, int iBottom, Image imgTile)
        {
            int iCol = 0;
            int iRow = 0;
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

            var bmpTile = new Bitmap(imgTile);
            Mat matImageToMat = new Mat(bmpTile.Width, bmpTile.Height, MatType.CV_8UC3);
            BitmapConverter.ToMat(bmpTile, matImageToMat);

            Mat matDrawing = GetPolygonMat(listNewPoint, iCol, iRow, matImageToMat);
            var btTile = matDrawing.ToBytes(".jpeg");
            bmpTile.Dispose();
            matImageToMat.Dispose();
            matDrawing.Dispose();

            int iTileNum = tTiff.ComputeTile(iCol, iRow, 0, 0);
            tTiff.WriteRawTile(iTileNum, btTile, btTile.Length);
        }

        /// <summary>
        /// Same setup as Start, then builds one DICOM file at the chosen level; GetBounding leaves
        /// the points unturned only when strExportFormat is "dicom".
        /// </summary>
        public override void DicomStart(Grid gItemBox)
        {
            RotateFlipType frtType = GetDefaultAngle();

            Label lState = gItemBox.FindName("lState") as Label;
            ProgressBar pbProgress = gItemBox.FindName("pbProgress") as ProgressBar;

            if (zsSlide == null)
            {
                zsSlide = new SliceInterface.ZYPSlice();
            }

            if (!zsSlide.OpenSlide(strSlidePath))
            {
                System.Windows.MessageBox.Show(Common.GlobalVariable.listCurrentLanguage[149] + "，" + Common.GlobalVariable.listCurrentLanguage[150] + "!");
                strState = Common.GlobalVariable.listCurrentLanguage[150];
                lState.Content = strState;
            }
            else
            {
                strState = Common.GlobalVariable.listCurrentLanguage[151];
                lState.Content = strState;
                pbProgress.Visibility = System.Windows.Visibility.Visible;
                CreateExportDirectory();
                ctsTokenSource = new CancellationTokenSource();
                zsSlide.GetSliceInfo();

                int iLevel = GetLevel(strExportZoom);

                int iLeft = 0;
                int iTop = 0;
                int iRight = 0;
                int iBottom = 0;
                GetBounding(iLevel, ref iLeft, ref iTop, ref iRight, ref iBottom);

                ExportDCMTask(iLeft, iRight, iTop, iBottom, iLevel, lState, pbProgress, frtType);
            }
        }

        private void ExportDCMTask(int iLeft, int iRight, int iTop, int iBottom, int iInterfaceLevel, Label lState, ProgressBar pbProgress, RotateFlipType frtType)
        {
            // The SOP class is the standard whole-slide image class. Fresh UIDs are made for each
            // export, so separate exports never share a study or series.
            var SOPClassUID = DicomUID.VLWholeSlideMicroscopyImageStorage;
            var SeriesInstanceUID = DicomUID.Generate();
            var StudyInstanceUID = DicomUID.Generate();

            // The arguments go in the order right, left, bottom, top, as singleDCMFileConvert's
            // parameter list expects.
            singleDCMFileConvert(lState, pbProgress, iInterfaceLevel, SOPClassUID, SeriesInstanceUID, StudyInstanceUID, iRight, iLeft, iBottom, iTop);
        }

        /// <summary>
        /// Builds one DICOM file on a background task. Each masked tile becomes one JPEG fragment
        /// of the encapsulated pixel data, and the file is saved as
        /// strExportFolderPath\name_level.dcm after the tile loop. Progress is counted in the
        /// shared iNumber field, which is reset here.
        /// </summary>
        public void singleDCMFileConvert(Label lState, ProgressBar pbProgress, int iInterfaceLevel, DicomUID SOPClassUID, DicomUID SeriesInstanceUID, DicomUID StudyInstanceUID, int iRight, int iLeft, int iBottom, int iTop)
        {
            iNumber = 0;

            int iWidth = iRight - iLeft;
            int iHeight = iBottom - iTop;

            int iTotalCount = iWidth * iHeight;
            int iDelta = (int)Math.Ceiling((double)iTotalCount / 100 * 4);

            Task.Factory.StartNew(() =>
            {
                // Fragments keep the compressed frames in the order they are added.
                var pixelData = new DicomOtherByteFragment(DicomTag.PixelData);
                var dcmFile = new DicomFile();

                var dcmObj = new DicomDataset();
                dcmObj.Add(DicomTag.SOPClassUID, SOPClassUID);
                dcmObj.Add(DicomTag.SeriesInstanceUID, SeriesInstanceUID);
                dcmObj.Add(DicomTag.StudyInstanceUID, StudyInstanceUID);
                // The instance number is the level plus one, for example 2 for level 1.
                dcmObj.Add(DicomTag.InstanceNumber, iInterfaceLevel + 1);
                dcmObj.Add(DicomTag.SeriesNumber, "");

                dcmFile.FileMetaInfo.Add(DicomTag.MediaStorageSOPInstanceUID, DicomUID.Generate());

                ProduceDicom(iTotalCount, iWidth, iHeight, dcmFile, dcmObj, iInterfaceLevel);

                // Rows are the outer loop and columns the inner, so frames go left to right, top
                // to bottom. That add order is the frame order in the file, unlike the TIFF loops,
                // where each tile has a computed index.
                for (int iY = iTop; iY < iBottom; iY++)
                {
                    for (int iX = iLeft; iX < iRight; iX++)
                    {
                        try
                        {
                            if (ctsTokenSource.Token.IsCancellationRequested)
                            {
                                strState = Common.GlobalVariable.listCurrentLanguage[152];
                                pbProgress.Dispatcher.Invoke(new Action(() =>
                                {
                                    pbProgress.Value = 0;
                                    lState.Content = strState;
                                    pbProgress.Visibility = Visibility.Collapsed;
                                }));
                                // Nothing is on disk yet when a cancel happens, so no file needs
                                // deleting.
                                zsSlide.CloseSlide();
                                return;
                            }

                            using (Image imgTile = zsSlide.GetTileImageForExport(iInterfaceLevel, 0, iX, iY))
                            {
                                var bmpTile = new Bitmap(imgTile);
                                Mat matImageToMat = new Mat(bmpTile.Width, bmpTile.Height, MatType.CV_8UC3);
                                BitmapConverter.ToMat(bmpTile, matImageToMat);

                                // No turn here: the tile keeps its angle and its position is the
                                // plain offset from the rectangle's top-left.
                                Mat matDrawing = GetPolygonMat(listNewPoint, (iX - iLeft) * 256, (iY - iTop) * 256, matImageToMat);
                                var btTile = matDrawing.ToBytes(".jpeg");
                                bmpTile.Dispose();
                                matImageToMat.Dispose();
                                matDrawing.Dispose();

                                MemoryByteBuffer buffer = new MemoryByteBuffer(btTile);
                                pixelData.Fragments.Add(buffer);
                            }

                            iNumber++;
                            pbProgress.Dispatcher.Invoke(new Action(() =>
                            {
                                if (iNumber == iTotalCount)
                                {
                                    strState = Common.GlobalVariable.listCurrentLanguage[153];
                                    pbProgress.Value = 100;
                                    lState.Content = strState;
                                    pbProgress.Visibility = Visibility.Collapsed;
                                }
                                else
                                {
                                    if (iNumber % iDelta == 0)
                                    {
                                        float fPercent = iNumber * 100 / iTotalCount;
                                        lState.Content = fPercent.ToString() + "%";
                                        pbProgress.Value = fPercent;
                                    }
                                }
                            }));
                        }
                        catch
                        {
                            // A failed tile ends the export as failed, and no file with a gap is left.
                            if (EndFailedExport(iNumber, iTotalCount, null, null, lState, pbProgress))
                            {
                                // Null file and path are passed because the DICOM file is only
                                // saved after the loop.
                                return;
                            }
                        }
                    }
                }

                // The pixel data is added once all fragments are in, then the dataset's items go
                // into the file's dataset.
                dcmObj.Add(pixelData);
                dcmFile.Dataset.Add(dcmObj);

                // The file is saved inside strExportFolderPath, so that folder is created if it is
                // missing.
                if (!Directory.Exists(strExportFolderPath))
                {
                    Directory.CreateDirectory(strExportFolderPath);
                }

                dcmFile.Save(strExportFolderPath + "\\" + strSlideName + "_" + iInterfaceLevel.ToString() + ".dcm");
                zsSlide.CloseSlide();
            });
        }

        /// <summary>
        /// Returns a 256 × 256 tile that keeps the pixels inside the polygon and sets those outside
        /// to white. The polygon is filled black on a white mat, and OpenCV's saturating addition
        /// leaves the inside unchanged (value + 0) while pushing the outside to 255 in every
        /// channel.
        /// </summary>
        private Mat GetPolygonMat(List<Point> listNewPoint, int iCol, int iRow, Mat matImageToMat)
        {
            Mat matDrawing = new Mat(256, 256, matImageToMat.Type(), Scalar.White);
            List<List<OpenCvSharp.Point>> ListListPoints = new List<List<OpenCvSharp.Point>>();
            List<OpenCvSharp.Point> ListPoints = new List<OpenCvSharp.Point>();
            // Starting at index 4 skips the four bounding corners stored ahead of the vertices.
            // The vertices are shifted by the tile's pixel position, so parts outside 0 to 255
            // fall off the drawing.
            for (int il = 4; il < listNewPoint.Count; il++)
            {
                ListPoints.Add(new OpenCvSharp.Point(listNewPoint[il].X - iCol, listNewPoint[il].Y - iRow));
            }
            ListListPoints.Add(ListPoints);

            // Contour index 0 with thickness -1 fills the polygon instead of outlining it.
            Cv2.DrawContours(matDrawing, ListListPoints, 0, Scalar.Black, -1);

            // The sizes must match: both mats are 256 by 256, with the tile's channels.
            return matImageToMat + matDrawing;
        }
    }
}
