/*
 * Builds a .zyp file from the public dictionaries so tests can set exactly the slice info, tiles
 * and views they need. Save writes the preview, barcode and tile blobs first and records each
 * one's start and length, then writes those records into the slice info and index blocks. Save
 * also adds Preview, Barcode and, for 2.01, OriginalPreview entries to dicSliceInfo, so these
 * entries reflect the most recent save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SlideTests
{
    /// <summary>
    /// Writes a small .zyp file in the layout DorlaZa reads: data blobs, then the slice info,
    /// data index, view and additional blocks, each followed by its encrypted start and count,
    /// then the four end positions, the version string and that string's position.
    /// </summary>
    public class ZypWriter
    {
        /// <summary>
        /// The constructor always overwrites this default.
        /// </summary>
        public string strVersion = "1.10";
        public Dictionary<string, Dictionary<string, string>> dicSliceInfo = new Dictionary<string, Dictionary<string, string>>();
        public Dictionary<string, byte[]> dicTiles = new Dictionary<string, byte[]>();
        /// <summary>
        /// The single view entry is what GetViewInfo("View0") is expected to return.
        /// </summary>
        public Dictionary<string, string> dicViewInfo = new Dictionary<string, string> { { "View0", "0,0" } };
        /// <summary>
        /// The tests compare these bytes exactly against the thumbnail and barcode that DorlaZa
        /// returns.
        /// </summary>
        public byte[] btPreview = Jpeg(Color.Red, 8, 8);
        public byte[] btBarcode = Jpeg(Color.Blue, 16, 8);

        public ZypWriter(string strVersion)
        {
            this.strVersion = strVersion;
            // The ROI and view fields here drive the expected ROI rectangle, view sizes and info
            // string in the tests.
            dicSliceInfo["SliceInfo"] = new Dictionary<string, string>
            {
                { "SliceVersion", strVersion }, { "SerialNumber", "SN01" }, { "ObjectiveLens", "20" },
                { "ImageFormat", "JPEG" }, { "ImageQuality", "90" }, { "FocusInterval", "1" },
                { "MicrometersPerPixel", "0.25" }, { "ScanZoom", "40" }, { "ScanMode", "0" }, { "FlatNum", "1" },
                { "MLZStep", "0" }, { "CreateDateTime", "2026-12-14" }, { "ScanTime", "60" },
                { "ROILeft", "2" }, { "ROITop", "1" }, { "ROIRight", "6" }, { "ROIBottom", "4" },
                { "ViewWidth", "1024" }, { "ViewHeight", "768" }, { "OverLappingWidth", "64" }, { "OverLappingHeight", "32" }
            };
        }

        public static byte[] Jpeg(Color color, int iWidth, int iHeight)
        {
            using (Bitmap bmp = new Bitmap(iWidth, iHeight))
            using (Graphics g = Graphics.FromImage(bmp))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(color);
                // JPEG is lossy, so the decoded colours are only close to the fill colour.
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        public void Save(string strFileName)
        {
            using (FileStream fs = new FileStream(strFileName, FileMode.Create))
            {
                BinaryWriter bw = new BinaryWriter(fs, Encoding.Unicode);
                Dictionary<string, Dictionary<string, string>> dicIndex = new Dictionary<string, Dictionary<string, string>>();
                dicSliceInfo["Preview"] = WriteData(bw, btPreview);
                dicSliceInfo["Barcode"] = WriteData(bw, btBarcode);
                // Only a 2.01 file gets an OriginalPreview blob, and it repeats the preview bytes.
                if (strVersion == "2.01")
                {
                    dicSliceInfo["OriginalPreview"] = WriteData(bw, btPreview);
                }
                foreach (KeyValuePair<string, byte[]> kvTile in dicTiles)
                {
                    dicIndex[kvTile.Key] = WriteData(bw, kvTile.Value);
                }

                // Each entry holds the position where a block's sections end and its encrypted
                // start and count begin.
                long[] lEnds = new long[4];
                lEnds[0] = WriteBlock(bw, dicSliceInfo);
                lEnds[1] = WriteBlock(bw, dicIndex);
                lEnds[2] = WriteBlock(bw, new Dictionary<string, Dictionary<string, string>> { { "View", dicViewInfo } });
                // The additional block holds no sections, but its trailer is still written, with a
                // count of "0".
                lEnds[3] = WriteBlock(bw, new Dictionary<string, Dictionary<string, string>>());
                foreach (long lEnd in lEnds)
                {
                    bw.Write(lEnd);
                }
                // The version string's start is written as the file's last 8 bytes.
                long lVersionPosition = fs.Position;
                WriteString(bw, strVersion);
                bw.Write(lVersionPosition);
            }
        }

        private static Dictionary<string, string> WriteData(BinaryWriter bw, byte[] btData)
        {
            // The start and length are stored as decimal strings, the same form used for the index
            // entries.
            Dictionary<string, string> dicData = new Dictionary<string, string>
            {
                { "StartPosition", bw.BaseStream.Position.ToString() }, { "DataLength", btData.Length.ToString() }
            };
            bw.Write(btData);
            return dicData;
        }

        private static long WriteBlock(BinaryWriter bw, Dictionary<string, Dictionary<string, string>> dicSections)
        {
            long lStart = bw.BaseStream.Position;
            foreach (KeyValuePair<string, Dictionary<string, string>> kvSection in dicSections)
            {
                WriteString(bw, kvSection.Key);
                // The key count is written as a 4-byte int between the section name and its pairs.
                bw.Write(kvSection.Value.Count);
                foreach (KeyValuePair<string, string> kvInfo in kvSection.Value)
                {
                    WriteString(bw, kvInfo.Key);
                    WriteString(bw, kvInfo.Value);
                }
            }
            long lEnd = bw.BaseStream.Position;
            // The start and the section count are written after the sections, so lEnd marks where
            // this trailer begins.
            WriteString(bw, Encrypt(lStart.ToString()));
            WriteString(bw, Encrypt(dicSections.Count.ToString()));
            return lEnd;
        }

        public static void WriteString(BinaryWriter bw, string strValue)
        {
            // A single byte holds character counts from 0 to 255. Two UTF-16 bytes per character
            // follow, so "1.10" takes 1 + 8 bytes.
            bw.Write((byte)strValue.Length);
            bw.Write(Encoding.Unicode.GetBytes(strValue));
        }

        private static string Encrypt(string strPlain)
        {
            // Aes.Create defaults to CBC with PKCS7 padding. For example, "12" is 2 UTF-8 bytes,
            // padded to one 16-byte block, which becomes a 24-character Base64 string.
            using (Aes aes = Aes.Create())
            {
                byte[] btPlain = Encoding.UTF8.GetBytes(strPlain);
                ICryptoTransform ct = aes.CreateEncryptor(Encoding.ASCII.GetBytes("YOUR_AES_KEY_16B"), Encoding.ASCII.GetBytes("YOUR_AES_IV_16BY"));
                return Convert.ToBase64String(ct.TransformFinalBlock(btPlain, 0, btPlain.Length));
            }
        }
    }
}
