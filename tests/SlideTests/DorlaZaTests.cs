/*
 * Tests DorlaZa against .zyp files that ZypWriter builds in a temp folder. Each test writes a file
 * and opens it, then checks the preview, barcode and tile bytes exactly, and checks decoded tile
 * colours within a tolerance. Other tests cover slide info, ROI and view sizes, and stitched
 * images. Marks and common info must survive a close and reopen, slides made by DorlaZa itself
 * must open, and damaged files must throw InvalidDataException. xUnit makes a new instance for
 * each test, so each test gets its own folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using QuavaRio;
using Xunit;

namespace SlideTests
{
    public class DorlaZaTests : IDisposable
    {
        private readonly string strFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public DorlaZaTests()
        {
            Directory.CreateDirectory(strFolder);
        }

        public void Dispose()
        {
            // Recursive delete is needed because the folder still holds the written slide files.
            Directory.Delete(strFolder, true);
        }

        private string Write(ZypWriter zw)
        {
            // A fresh GUID for each file lets one test write several slides into the same folder.
            string strPath = Path.Combine(strFolder, Guid.NewGuid().ToString("N") + ".zyp");
            zw.Save(strPath);
            return strPath;
        }

        private static Color CenterColor(Image image)
        {
            // Colours are read back from lossy JPEG tiles, so callers compare them with AssertNear
            // rather than for equality.
            return ((Bitmap)image).GetPixel(image.Width / 2, image.Height / 2);
        }

        private static void AssertNear(Color cExpected, Color cActual)
        {
            // Sums the absolute R, G and B differences and allows up to 30. For example, Lime (0,
            // 255, 0) decoded as (4, 250, 3) gives 4 + 5 + 3 = 12 and passes.
            Assert.InRange(Math.Abs(cExpected.R - cActual.R) + Math.Abs(cExpected.G - cActual.G) + Math.Abs(cExpected.B - cActual.B), 0, 30);
        }

        /// <summary>
        /// Builds a 2.01 slide with 11 channel entries, of which only channel 0 (DAPI) and channel
        /// 2 (FITC) have names. It declares 2 fluorescence channels with location channel 3 and has
        /// a single five-part tile key.
        /// </summary>
        private static ZypWriter Fluorescence201()
        {
            ZypWriter zw = new ZypWriter("2.01");
            Dictionary<string, string> dicFluorescence = new Dictionary<string, string> { { "FluorescenceChannelNum", "2" }, { "LocationChannelId", "3" } };
            for (int i = 0; i < 11; i++)
            {
                // Channels left with an empty name are expected to be left out of
                // FluorescenceList, which should hold only DAPI and FITC.
                dicFluorescence["Channel" + i] = i == 0 ? "DAPI" : i == 2 ? "FITC" : "";
                foreach (string strKey in new[] { "RedValue", "GreenValue", "BlueValue", "GrayMinValue" })
                {
                    dicFluorescence["Channel" + i + strKey] = "0";
                }
                dicFluorescence["Channel" + i + "GrayMaxValue"] = "255";
            }
            zw.dicSliceInfo["Fluorescence"] = dicFluorescence;
            // The key starts with 3, the LocationChannelId. The test expects both the
            // three-argument GetTileImage(1, 5, 6) and GetTileImage(3, 1, 0, 5, 6) to reach this
            // tile.
            zw.dicTiles["3,0,1,5,6"] = ZypWriter.Jpeg(Color.Lime, 256, 256);
            return zw;
        }

        [Fact]
        public void OpenVersion110ReadsThumbnailBarcodeAndTiles()
        {
            ZypWriter zw = new ZypWriter("1.10");
            // The key "0,1,2,3" is expected to be found by both GetTileMS(1, 2, 3) and
            // GetTileImage(1, 0, 2, 3).
            zw.dicTiles["0,1,2,3"] = ZypWriter.Jpeg(Color.Green, 256, 256);
            DorlaZa dz = new DorlaZa();
            Assert.True(dz.OpenSlice(Write(zw)));

            // The preview and barcode bytes are expected back unchanged, byte for byte.
            Assert.Equal(zw.btPreview, dz.GetThumbnail().ToArray());
            Assert.Equal(zw.btBarcode, dz.GetBarcodeByte());
            Assert.Equal(zw.dicTiles["0,1,2,3"], dz.GetTileMS(1, 2, 3).ToArray());
            AssertNear(Color.Green, CenterColor(dz.GetTileImage(1, 0, 2, 3)));
            // No tile exists at 9,9, and for this slide a missing tile is expected to come back as
            // a white image.
            AssertNear(Color.White, CenterColor(dz.GetTileImage(1, 9, 9)));
            // A 1.10 file has no OriginalPreview entry, so the expected width 8 is the 8×8
            // preview's width.
            Assert.Equal(8, dz.GetOriginalPreview().Width);
            dz.CloseSlice();
        }

        [Fact]
        public void OpenVersion201ReadsFluorescenceChannelsAndTiles()
        {
            DorlaZa dz = new DorlaZa();
            dz.OpenSlice(Write(Fluorescence201()));

            Assert.Equal(2, dz.FluorescenceNum);
            Assert.Equal(new[] { "DAPI", "FITC" }, dz.FluorescenceList.ConvertAll(fi => fi.strName));
            AssertNear(Color.Lime, CenterColor(dz.GetTileImage(1, 5, 6)));
            AssertNear(Color.Lime, CenterColor(dz.GetTileImage(3, 1, 0, 5, 6)));
            AssertNear(Color.Black, CenterColor(dz.GetTileImage(2, 1, 0, 5, 6)));
            Assert.Null(dz.GetTileByte(2, 1, 0, 5, 6));
            Assert.NotEmpty(dz.GetOriginalPreviewByte());
            dz.CloseSlice();
        }

        [Fact]
        public void ThumbnailAndBarcodeOfAClosedFile()
        {
            ZypWriter zw = new ZypWriter("1.10");
            string strPath = Write(zw);
            DorlaZa dz = new DorlaZa();

            // The path overloads are expected to work without OpenSlice, and a missing file gives
            // null for the thumbnail.
            Assert.Equal(zw.btPreview, dz.GetThumbnail(strPath).ToArray());
            Assert.Equal(zw.btBarcode, dz.GetBarcode(strPath).ToArray());
            Assert.Null(dz.GetThumbnail(Path.Combine(strFolder, "missing.zyp")));
        }

        [Fact]
        public void SlideInfoRoiMicronsAndViewSizes()
        {
            ZypWriter zw = new ZypWriter("1.10");
            // With ScanMode "1", GetSliceInfo is expected to show "Z轴堆叠" in the scan-mode field of
            // its '|'-joined string.
            zw.dicSliceInfo["SliceInfo"]["ScanMode"] = "1";
            DorlaZa dz = new DorlaZa();
            dz.OpenSlice(Write(zw));

            // ROILeft 2, ROITop 1, ROIRight 6 and ROIBottom 4 give a width of 6−2 = 4 and a height
            // of 4−1 = 3.
            Assert.Equal(new Rectangle(2, 1, 4, 3), dz.GetThumbnailROI());
            Assert.Equal(0.25f, dz.dMicronPixel());
            Assert.Equal(new Size(1024, 768), dz.GetViewSize());
            // The overlap is subtracted from the view: 1024−64 = 960 and 768−32 = 736.
            Assert.Equal(new Size(960, 736), dz.GetOverLapViewSize());
            Assert.Equal("0,0", dz.GetViewInfo("View0"));
            Assert.Equal("1.10|SN01|||||20||JPEG|90|1|0.25|40|Z轴堆叠|1|0||2026-12-14| | |60", dz.GetSliceInfo());
            dz.CloseSlice();
        }

        [Fact]
        public void RoiThumbnailAndScaledImageStitchTiles()
        {
            ZypWriter zw = new ZypWriter("1.10");
            // The ROI is 4×3 tiles of 256 px, or 1024×768. The expected 32×24 ROI thumbnail is
            // that size divided by 32, taken from this single level-6 tile.
            zw.dicTiles["0,6,0,0"] = ZypWriter.Jpeg(Color.Green, 256, 256);
            // Tiles (2, 1) and (3, 1) sit at ROILeft 2 and ROITop 1, so a region starting at 0,0
            // is expected to land in the blue tile.
            zw.dicTiles["0,1,2,1"] = ZypWriter.Jpeg(Color.Blue, 256, 256);
            zw.dicTiles["0,1,3,1"] = ZypWriter.Jpeg(Color.Red, 256, 256);
            DorlaZa dz = new DorlaZa();
            dz.OpenSlice(Write(zw));

            Bitmap bmpRoi = dz.GetROIThumbnail();
            Assert.Equal(new Size(32, 24), bmpRoi.Size);
            AssertNear(Color.Green, CenterColor(bmpRoi));

            Image imgScaled = dz.GetScaleImage(20, 0, 0, 100, 50);
            Assert.Equal(new Size(100, 50), imgScaled.Size);
            AssertNear(Color.Blue, CenterColor(imgScaled));

            // Starting 100 px into its first tile, a 256 px region reaches into the next tile.
            Bitmap bmpCrossing = (Bitmap)dz.GetScaleImage(20, 100, 0, 256, 50);
            // x = 50 is 150 px into the first tile, so blue, while x = 200 is 300 px in, past 256,
            // so in the red tile.
            AssertNear(Color.Blue, bmpCrossing.GetPixel(50, 25));
            AssertNear(Color.Red, bmpCrossing.GetPixel(200, 25));
            dz.CloseSlice();
        }

        [Fact]
        public void MarksAndCommonInfoStayInTheFileAfterReopening()
        {
            string strPath = Write(new ZypWriter("2.01"));
            DorlaZa dz = new DorlaZa();
            dz.OpenSlice(strPath);
            // SaveMarkInfo returns the new mark's id, which later calls use to modify or delete
            // that mark.
            string strKept = dz.SaveMarkInfo("tumor", "Rectangle", "d1", "{}");
            string strDeleted = dz.SaveMarkInfo("gone", "Ellipse", "d2", "{}");
            // 65534 chars would give the length bytes FE FF, which the reader takes for a marker.
            string strLong = new string('d', 65534);
            dz.ModifyMarkInfo(strKept, "tumor2", "Rectangle", strLong, "{\"a\":1}");
            dz.DeleteMarkInfo(strDeleted);
            string strCommon = dz.CreateCommonInfo("DAPI", "json", "{}");
            string strCommonDeleted = dz.CreateCommonInfo("x", "text", "y");
            dz.ModifyCommonInfo(strCommon, "DAPI", "json", "{\"iRed\":5}");
            dz.DeleteCommonInfo(strCommonDeleted);
            // Closing and then reopening makes the later checks read what was written to the file,
            // not what was held in memory.
            dz.CloseSlice();

            dz.OpenSlice(strPath);
            MarkInfo mi = Assert.Single(dz.GetMark());
            // The long description is expected back whole, at its full 65534 characters.
            Assert.Equal(new[] { strKept, "tumor2", "Rectangle", strLong, "{\"a\":1}" }, new[] { mi.strId, mi.strName, mi.strShape, mi.strDescription, mi.strInfo });
            CommonInfo ci = Assert.Single(dz.GetCommonInfoList());
            Assert.Equal(new[] { strCommon, "DAPI", "json", "{\"iRed\":5}" }, new[] { ci.strCommonInfoId, ci.strCommonName, ci.strDataType, ci.strDataValue });
            // After all the mark and common-info writes, the slice info is expected to be intact.
            Assert.Equal("0.25", dz.GetSlideInfo()["SliceInfo"].dicSectionInfo["MicrometersPerPixel"]);
            dz.CloseSlice();
        }

        [Fact]
        public void CreatedSlideOpensWithItsTilesAndTakesMarks()
        {
            string strPath = Path.Combine(strFolder, "region.zyp");
            byte[] btTile = ZypWriter.Jpeg(Color.Blue, 256, 256);
            DorlaZa dz = new DorlaZa();
            dz.CreateSlice(strPath, "1.10");
            // The tile is added with true and the preview with false. EndSlice then writes the
            // SliceInfo section, and the slide should open like one made by ZypWriter.
            dz.AddSliceData("0,1,1,0", btTile, true);
            dz.AddSliceData("Preview", ZypWriter.Jpeg(Color.Red, 2, 1), false);
            dz.EndSlice(new ZypWriter("1.10").dicSliceInfo["SliceInfo"]);

            dz.OpenSlice(strPath);
            Assert.Equal(btTile, dz.GetTileMS(1, 0, 1, 0).ToArray());
            Assert.Equal(new Rectangle(2, 1, 4, 3), dz.GetThumbnailROI());
            // Width 2 is the 2×1 red JPEG added under "Preview".
            Assert.Equal(2, dz.GetBitmapThumbnail().Width);
            dz.SaveMarkInfo("m", "Polygon", "", "{}");
            dz.CloseSlice();
            dz.OpenSlice(strPath);
            Assert.Equal("m", Assert.Single(dz.GetMark()).strName);
            dz.CloseSlice();
        }

        [Fact]
        public void CorruptFilesRaiseInvalidDataException()
        {
            ZypWriter zw = new ZypWriter("1.10");
            string strPath = Write(zw);
            // The file ends with a one-byte length, the 8 UTF-16 bytes of "1.10" and an 8-byte
            // position: 1 + 8 + 8 = 17.
            byte[] btFile = File.ReadAllBytes(strPath);
            // The version string's length prefix sits 17 bytes before the end.
            btFile[btFile.Length - 17] = 200;
            // A length of 200 asks for 400 bytes of text where only 16 remain, so opening is
            // expected to throw InvalidDataException.
            File.WriteAllBytes(strPath, btFile);
            Assert.Throws<InvalidDataException>(() => new DorlaZa().OpenSlice(strPath));

            zw = new ZypWriter("1.10");
            zw.dicTiles["0,1,0,0"] = new byte[10];
            strPath = Write(zw);
            DorlaZa dz = new DorlaZa();
            dz.OpenSlice(strPath);
            // The share mode allows this second handle while the slide stays open. Cutting the
            // file to 5 bytes leaves the tile's indexed range past the end.
            using (FileStream fs = new FileStream(strPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                fs.SetLength(5);
            }
            Assert.Throws<InvalidDataException>(() => dz.GetTileMS(1, 0, 0));
            dz.CloseSlice();
        }
    }
}
