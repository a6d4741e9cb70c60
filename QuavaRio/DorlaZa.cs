/*
 * Reads and writes a slide image file whose index sits at the end of the file. The last eight
 * bytes hold the position of a version string, and the 32 bytes before that string hold four end
 * positions: one each for the slice-info, tile-index, view and additional blocks. Each block is a
 * run of named sections of string key/value pairs, followed by an encrypted start position and
 * count. OpenSlice loads all four blocks into dictionaries and keeps fsSlice open; the tile,
 * preview, barcode and stitching methods then seek into it under a shared lock. Marks and common
 * entries live in the additional block, which is rewritten from its start together with the
 * trailer on every change, and new files are built by CreateSlice, AddSliceData calls and
 * EndSlice, in that order.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Drawing.Drawing2D;

namespace QuavaRio
{
    /// <summary>
    /// One instance works on one slide file at a time: OpenSlice and CreateSlice close the previous
    /// fsSlice and clear the indexes, so a caller that needs two files at once needs two instances.
    /// </summary>
    public class DorlaZa
    {
        /// <summary>
        /// Maps section name to section, from the slice-info block. "SliceInfo" holds scan
        /// metadata, while "Preview", "Barcode" and "OriginalPreview" hold the StartPosition and
        /// DataLength of image blobs. It is public and is also returned by GetSlideInfo, so outside
        /// changes reach EndSlice when it writes this dictionary.
        /// </summary>
        public Dictionary<string, FileSectionInfo> dicSliceInfo = new Dictionary<string, FileSectionInfo>();

        /// <summary>
        /// The single stream that every read and write goes through. Its Position is shared, which
        /// is why reads pair Seek and Read inside lockRead. It is null before the first open and
        /// after CloseSlice.
        /// </summary>
        private FileStream fsSlice;
        /// <summary>
        /// Tile index. The key is "plane,level,x,y" for version 1.10 or "channel,plane,level,x,y"
        /// for 2.01, and the value holds the StartPosition and DataLength of the tile's encoded
        /// bytes.
        /// </summary>
        private Dictionary<string, FileSectionInfo> dicFile = new Dictionary<string, FileSectionInfo>();
        /// <summary>
        /// The view block flattened into one key/value map. The section names in that block are
        /// read and dropped, so a key repeated across sections makes OpenSlice throw.
        /// </summary>
        private Dictionary<string, string> dicViewInfo = new Dictionary<string, string>();
        /// <summary>
        /// Additional-block sections keyed by name, either "Mark_&lt;id&gt;" or
        /// "Common_&lt;id&gt;". Unlike the other blocks, this one is rewritten in place whenever it
        /// changes.
        /// </summary>
        private Dictionary<string, FileSectionInfo> dicAdditionalInfo = new Dictionary<string, FileSectionInfo>();
        /// <summary>
        /// One AES instance shared by DecryptString and EncryptString; each call builds its own
        /// transform from it with the fixed key and IV.
        /// </summary>
        private System.Security.Cryptography.AesCryptoServiceProvider aes = new AesCryptoServiceProvider();

        /// <summary>
        /// Number of focal planes, from SliceInfo "FlatNum". In stacked mode GetTileMS(level, x, y)
        /// reads plane FlatNum / 2, so 5 planes gives plane 2.
        /// </summary>
        private int iFlatNum;
        public int FlatNum
        {
            get { return iFlatNum; }
            set { iFlatNum = value; }
        }

        /// <summary>
        /// Channel count as stored in the Fluorescence section. It is not checked against
        /// FluorescenceList, which holds only the channels with a non-empty name.
        /// </summary>
        private int iFluorescenceNum;
        public int FluorescenceNum
        {
            get { return iFluorescenceNum; }
            set { iFluorescenceNum = value; }
        }

        /// <summary>
        /// Filled by OpenSlice from the eleven slots Channel0 to Channel10; the getter hands out
        /// this live list.
        /// </summary>
        private List<FluorescenceInfo> listFluorescence = new List<FluorescenceInfo>();
        public List<FluorescenceInfo> FluorescenceList
        {
            get { return listFluorescence; }
        }

        /// <summary>
        /// In modes 0 and 2, tiles are keyed under plane 0 only; any other mode keys tiles by plane
        /// number.
        /// </summary>
        private int iScanMode;
        public int ScanMode
        {
            get { return iScanMode; }
            set { iScanMode = value; }
        }

        /// <summary>
        /// Trailer values: the positions of each block's encrypted start/count pair. They are kept
        /// so that WriteAdditionalInfo can write the trailer again after editing the additional
        /// block, without re-reading the file.
        /// </summary>
        private long lSliceInfoEndPosition = 0;
        private long lEndPosition = 0;
        private long lViewEndPosition = 0;
        private long lAdditionalEndPosition = 0;
        /// <summary>
        /// Start of the additional block. Every rewrite seeks here and truncates the file after the
        /// new trailer, so this block and the trailer must stay the last bytes of the file.
        /// </summary>
        private long lMarkStartPosition = 0;

        /// <summary>
        /// This closes any earlier stream, opens its own into the shared fsSlice field and closes it
        /// on every path. Any slice opened with OpenSlice must be opened again before further reads.
        /// Any exception yields null.
        /// </summary>
        public MemoryStream GetThumbnail(string strFileName)
        {
            MemoryStream retMS = null;
            try
            {
                dicSliceInfo.Clear();
                if (fsSlice != null)
                {
                    fsSlice.Close();
                }
                // Opened ReadWrite with FileShare.ReadWrite, so the file must be writable even
                // though this method only reads; if it is not, the catch returns null.
                fsSlice = new FileStream(strFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

                #region 结尾
                BinaryReader br = new BinaryReader(fsSlice, Encoding.Unicode);
                // A file shorter than eight bytes makes this Seek throw, which the catch turns
                // into null.
                fsSlice.Seek(fsSlice.Length - 8, SeekOrigin.Begin);
                //读取结尾
                long lTempPosition = br.ReadInt64();

                fsSlice.Seek(lTempPosition, SeekOrigin.Begin);
                //Version
                strVersion = ReadCString(br);
                #endregion
                // Any other version leaves retMS null, so callers get null both for unknown
                // versions and for failures.
                if (strVersion == "1.10" || strVersion == "2.01")
                {
                    #region 结尾信息
                    // The first of the four trailer positions, 32 bytes before the version string,
                    // locates the slice-info block's encrypted start/count pair.
                    fsSlice.Seek(lTempPosition - 32, SeekOrigin.Begin);
                    lTempPosition = br.ReadInt64();
                    fsSlice.Seek(lTempPosition, SeekOrigin.Begin);
                    string strEncryptPosition = ReadCString(br);
                    string strEncryptSliceInfoCount = ReadCString(br);
                    // Start and count are stored as encrypted decimal text; anything that does not
                    // decrypt and parse ends in the catch.
                    long lSliceInfoStart = Int64.Parse(DecryptString(strEncryptPosition));
                    long lSliceInfoCount = Int64.Parse(DecryptString(strEncryptSliceInfoCount));
                    #endregion

                    #region 读取切片信息
                    fsSlice.Seek(lSliceInfoStart, SeekOrigin.Begin);
                    for (int i = 0; i < lSliceInfoCount; i++)
                    {
                        FileSectionInfo fileSectionInfo = new FileSectionInfo();
                        fileSectionInfo.strSectionName = ReadCString(br);
                        fileSectionInfo.dicSectionInfo = new Dictionary<string, string>();
                        int iCnt = br.ReadInt32();
                        for (int j = 0; j < iCnt; j++)
                        {
                            string strInfoName = ReadCString(br);
                            string strInfoValue = ReadCString(br);
                            fileSectionInfo.dicSectionInfo.Add(strInfoName, strInfoValue);
                        }
                        // Add throws on a repeated section name, so a file with duplicate sections
                        // also yields null here.
                        dicSliceInfo.Add(fileSectionInfo.strSectionName, fileSectionInfo);
                    }

                    // A file with no Preview section throws KeyNotFoundException, which likewise
                    // ends in null.
                    FileSectionInfo fileSectionPreview = dicSliceInfo["Preview"];
                    long lThumbnailDataBegin = Int64.Parse(fileSectionPreview.dicSectionInfo["StartPosition"]);
                    int iPreviewDataLength = Int32.Parse(fileSectionPreview.dicSectionInfo["DataLength"]);
                    // Checked before the buffer is allocated, so a corrupt length cannot size the
                    // buffer beyond the file.
                    CheckDataRange(lThumbnailDataBegin, iPreviewDataLength);
                    fsSlice.Seek(lThumbnailDataBegin, SeekOrigin.Begin);
                    Byte[] btImage = new Byte[iPreviewDataLength];//设置缓冲区的大小
                    fsSlice.Read(btImage, 0, iPreviewDataLength);
                    // The MemoryStream wraps the buffer at position 0, ready to be decoded.
                    retMS = new MemoryStream(btImage);

                    #endregion
                }
            }
            catch (Exception ex)
            {
                retMS = null;
            }
            finally
            {
                if (fsSlice != null)
                {
                    fsSlice.Close();
                }
            }

            return retMS;
        }

        /// <summary>
        /// Same flow as GetThumbnail(string), but reads the "Barcode" section. It also closes the
        /// earlier fsSlice and its own on every path, and returns null on any exception.
        /// </summary>
        public MemoryStream GetBarcode(string strFileName)
        {
            MemoryStream retMS = null;
            try
            {
                dicSliceInfo.Clear();
                if (fsSlice != null)
                {
                    fsSlice.Close();
                }
                fsSlice = new FileStream(strFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

                #region 结尾
                BinaryReader br = new BinaryReader(fsSlice, Encoding.Unicode);
                fsSlice.Seek(fsSlice.Length - 8, SeekOrigin.Begin);
                //读取结尾
                long lTempPosition = br.ReadInt64();

                fsSlice.Seek(lTempPosition, SeekOrigin.Begin);
                //Version
                strVersion = ReadCString(br);
                #endregion
                if (strVersion == "1.10" || strVersion == "2.01")
                {
                    #region 结尾信息

                    fsSlice.Seek(lTempPosition - 32, SeekOrigin.Begin);
                    lTempPosition = br.ReadInt64();
                    fsSlice.Seek(lTempPosition, SeekOrigin.Begin);
                    string strEncryptPosition = ReadCString(br);
                    string strEncryptSliceInfoCount = ReadCString(br);
                    Int64 lSliceInfoStart = Int64.Parse(DecryptString(strEncryptPosition));
                    Int64 lSliceInfoCount = Int64.Parse(DecryptString(strEncryptSliceInfoCount));
                    #endregion

                    #region 读取切片信息
                    fsSlice.Seek(lSliceInfoStart, SeekOrigin.Begin);
                    for (int i = 0; i < lSliceInfoCount; i++)
                    {
                        FileSectionInfo fileSectionInfo = new FileSectionInfo();
                        fileSectionInfo.strSectionName = ReadCString(br);
                        fileSectionInfo.dicSectionInfo = new Dictionary<string, string>();
                        int iCnt = br.ReadInt32();
                        for (int j = 0; j < iCnt; j++)
                        {
                            string strInfoName = ReadCString(br);
                            string strInfoValue = ReadCString(br);
                            fileSectionInfo.dicSectionInfo.Add(strInfoName, strInfoValue);
                        }
                        dicSliceInfo.Add(fileSectionInfo.strSectionName, fileSectionInfo);
                    }

                    // Only the Barcode section is used; the other sections loaded into
                    // dicSliceInfo remain there after the stream closes.
                    FileSectionInfo fileSectionPreview = dicSliceInfo["Barcode"];
                    long lThumbnailDataBegin = Int64.Parse(fileSectionPreview.dicSectionInfo["StartPosition"]);
                    Int32 iPreviewDataLength = Int32.Parse(fileSectionPreview.dicSectionInfo["DataLength"]);
                    CheckDataRange(lThumbnailDataBegin, iPreviewDataLength);
                    fsSlice.Seek(lThumbnailDataBegin, SeekOrigin.Begin);
                    Byte[] btImage = new Byte[iPreviewDataLength];//设置缓冲区的大小
                    fsSlice.Read(btImage, 0, iPreviewDataLength);
                    retMS = new MemoryStream(btImage);
                    #endregion
                }
            }
            catch (Exception ex)
            {
                retMS = null;
            }
            finally
            {
                if (fsSlice != null)
                {
                    fsSlice.Close();
                }
            }

            return retMS;
        }

        /// <summary>
        /// Loads all four index blocks and leaves fsSlice open for later tile and image reads.
        /// Unlike GetThumbnail(string), it has no catch, so an unreadable or corrupt file throws to
        /// the caller. It returns true whether or not the version was recognised; with an unknown
        /// version only strVersion is set and the indexes stay empty.
        /// </summary>
        public Boolean OpenSlice(String strFileName)
        {
            if (fsSlice != null)
            {
                fsSlice.Close();
            }
            // Everything is cleared before reading, so nothing from a previously opened file
            // survives into this one.
            dicSliceInfo.Clear();
            dicFile.Clear();
            dicViewInfo.Clear();
            dicAdditionalInfo.Clear();
            listFluorescence.Clear();

            fsSlice = new FileStream(strFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

            #region 结尾
            BinaryReader br = new BinaryReader(fsSlice, Encoding.Unicode);
            fsSlice.Seek(fsSlice.Length - 8, SeekOrigin.Begin);
            //读取结尾
            long lTempPosition = br.ReadInt64();

            fsSlice.Seek(lTempPosition, SeekOrigin.Begin);
            //Version
            strVersion = ReadCString(br);
            #endregion
            if (strVersion == "1.10" || strVersion == "2.01")
            {
                #region 结尾信息

                fsSlice.Seek(lTempPosition - 32, SeekOrigin.Begin);
                // Kept in a field, as the other three trailer positions are below, because
                // WriteAdditionalInfo must write all four back into the trailer.
                lSliceInfoEndPosition = br.ReadInt64();
                fsSlice.Seek(lSliceInfoEndPosition, SeekOrigin.Begin);
                string strEncryptPosition = ReadCString(br);
                string strEncryptSliceInfoCount = ReadCString(br);
                Int64 lSliceInfoStart = Int64.Parse(DecryptString(strEncryptPosition));
                Int64 lSliceInfoCount = Int64.Parse(DecryptString(strEncryptSliceInfoCount));
                #endregion

                #region 读取切片信息
                fsSlice.Seek(lSliceInfoStart, SeekOrigin.Begin);
                for (int i = 0; i < lSliceInfoCount; i++)
                {
                    FileSectionInfo fileSectionInfo = new FileSectionInfo();
                    fileSectionInfo.strSectionName = ReadCString(br);
                    fileSectionInfo.dicSectionInfo = new Dictionary<string, string>();
                    int iCnt = br.ReadInt32();
                    for (int j = 0; j < iCnt; j++)
                    {
                        string strInfoName = ReadCString(br);
                        string strInfoValue = ReadCString(br);
                        fileSectionInfo.dicSectionInfo.Add(strInfoName, strInfoValue);
                    }
                    dicSliceInfo.Add(fileSectionInfo.strSectionName, fileSectionInfo);
                }

                FileSectionInfo fileSectionInfo1 = dicSliceInfo["SliceInfo"];
                // SliceInfo must hold FlatNum and ScanMode as integer text, or the open throws.
                FlatNum = Int32.Parse(fileSectionInfo1.dicSectionInfo["FlatNum"]);
                ScanMode = Int32.Parse(fileSectionInfo1.dicSectionInfo["ScanMode"]);
                // Fluorescence is optional; without it, FluorescenceList stays empty and
                // iLocationChannelId is not changed.
                if (dicSliceInfo.ContainsKey("Fluorescence"))
                {
                    FileSectionInfo fileSectionInfo2 = dicSliceInfo["Fluorescence"];
                    FluorescenceNum = Int32.Parse(fileSectionInfo2.dicSectionInfo["FluorescenceChannelNum"]);
                    // This channel id becomes the first part of every 2.01 tile key built by the
                    // GetTileMS overloads that take no channel argument.
                    iLocationChannelId = Int32.Parse(fileSectionInfo2.dicSectionInfo["LocationChannelId"]);
                    // Exactly eleven slots, Channel0 to Channel10, are read. Every slot needs a
                    // name and five integer values even when unused; otherwise a
                    // KeyNotFoundException or FormatException ends the open.
                    for (int i = 0; i < 11; i++)
                    {
                        FluorescenceInfo fi = new FluorescenceInfo();
                        string strName = "Channel" + i.ToString();
                        fi.strName = fileSectionInfo2.dicSectionInfo[strName];
                        string strRed = "Channel" + i.ToString() + "RedValue";
                        fi.iRed = Int32.Parse(fileSectionInfo2.dicSectionInfo[strRed]);
                        string strGreen = "Channel" + i.ToString() + "GreenValue";
                        fi.iGreen = Int32.Parse(fileSectionInfo2.dicSectionInfo[strGreen]);
                        string strBlue = "Channel" + i.ToString() + "BlueValue";
                        fi.iBlue = Int32.Parse(fileSectionInfo2.dicSectionInfo[strBlue]);
                        string strGrayMin = "Channel" + i.ToString() + "GrayMinValue";
                        fi.iGrayMin = Int32.Parse(fileSectionInfo2.dicSectionInfo[strGrayMin]);
                        string strGrayMax = "Channel" + i.ToString() + "GrayMaxValue";
                        fi.iGrayMax = Int32.Parse(fileSectionInfo2.dicSectionInfo[strGrayMax]);

                        // An empty name marks an unused slot, so list index and channel number can
                        // differ: with Channel1 empty, Channel2 lands at index 1.
                        if (fi.strName != "")
                        {
                            listFluorescence.Add(fi);
                        }
                    }
                }

                // The second trailer position locates the tile index's encrypted start/count pair.
                fsSlice.Seek(lTempPosition - 24, SeekOrigin.Begin);
                lEndPosition = br.ReadInt64();
                fsSlice.Seek(lEndPosition, SeekOrigin.Begin);
                string strEncryptPosition2 = ReadCString(br);
                string strEncryptSliceInfoCount2 = ReadCString(br);
                Int64 lFileStart = Int64.Parse(DecryptString(strEncryptPosition2));
                Int64 lFileCount = Int64.Parse(DecryptString(strEncryptSliceInfoCount2));

                fsSlice.Seek(lFileStart, SeekOrigin.Begin);
                for (int i = 0; i < lFileCount; i++)
                {
                    FileSectionInfo fileSectionInfo = new FileSectionInfo();
                    fileSectionInfo.strSectionName = ReadCString(br);
                    fileSectionInfo.dicSectionInfo = new Dictionary<string, string>();
                    int iCnt = br.ReadInt32();
                    for (int j = 0; j < iCnt; j++)
                    {
                        string strKey = ReadCString(br);
                        string strValue = ReadCString(br);

                        fileSectionInfo.dicSectionInfo.Add(strKey, strValue);
                    }
                    // Tile keys must be unique; a repeated key throws ArgumentException.
                    dicFile.Add(fileSectionInfo.strSectionName, fileSectionInfo);
                }

                // The third trailer position locates the view block.
                fsSlice.Seek(lTempPosition - 16, SeekOrigin.Begin);
                lViewEndPosition = br.ReadInt64();

                fsSlice.Seek(lViewEndPosition, SeekOrigin.Begin);
                string strEncryptPosition3 = ReadCString(br);
                string strEncryptSliceInfoCount3 = ReadCString(br);
                Int64 lViewStart = Int64.Parse(DecryptString(strEncryptPosition3));
                Int64 lViewCount = Int64.Parse(DecryptString(strEncryptSliceInfoCount3));

                fsSlice.Seek(lViewStart, SeekOrigin.Begin);
                for (int i = 0; i < lViewCount; i++)
                {
                    // The section name is read only to move the stream past it.
                    string strSectionName = ReadCString(br);

                    int iCnt = br.ReadInt32();
                    for (int j = 0; j < iCnt; j++)
                    {
                        string strKey = ReadCString(br);
                        string strValue = ReadCString(br);

                        dicViewInfo.Add(strKey, strValue);
                    }
                }

                // The fourth trailer position locates the additional block, whose start is kept in
                // lMarkStartPosition for later rewrites.
                fsSlice.Seek(lTempPosition - 8, SeekOrigin.Begin);
                lAdditionalEndPosition = br.ReadInt64();

                fsSlice.Seek(lAdditionalEndPosition, SeekOrigin.Begin);
                string strEncryptPosition4 = ReadCString(br);
                string strEncryptSliceInfoCount4 = ReadCString(br);
                lMarkStartPosition = Int64.Parse(DecryptString(strEncryptPosition4));
                Int64 lAdditionalCount = Int64.Parse(DecryptString(strEncryptSliceInfoCount4));

                fsSlice.Seek(lMarkStartPosition, SeekOrigin.Begin);
                for (int i = 0; i < lAdditionalCount; i++)
                {
                    FileSectionInfo fileSectionInfo = new FileSectionInfo();
                    fileSectionInfo.strSectionName = ReadCString(br);
                    fileSectionInfo.dicSectionInfo = new Dictionary<string, string>();
                    int iCnt = br.ReadInt32();
                    for (int j = 0; j < iCnt; j++)
                    {
                        string strInfoName = ReadCString(br);
                        string strInfoValue = ReadCString(br);
                        fileSectionInfo.dicSectionInfo.Add(strInfoName, strInfoValue);
                    }
                    dicAdditionalInfo.Add(fileSectionInfo.strSectionName, fileSectionInfo);
                }
                #endregion
            }
            return true;
        }

        /// <summary>
        /// Releases the file but keeps all indexes, so metadata getters such as GetSliceInfo still
        /// work. Tile and image reads dereference fsSlice, so they fail until the next OpenSlice.
        /// </summary>
        public Boolean CloseSlice()
        {
            if (fsSlice != null)
            {
                fsSlice.Close();
            }
            fsSlice = null;
            return true;
        }

        /// <summary>
        /// Set by every open and by CreateSlice. "1.10" and "2.01" are the only versions whose
        /// sections are read, and only "2.01" has OriginalPreview and channel-prefixed tile keys.
        /// </summary>
        private String strVersion;
        /// <summary>
        /// Turns the edge coordinates in SliceInfo into x, y, width and height. For example,
        /// ROILeft 10, ROITop 5, ROIRight 50 and ROIBottom 35 give (10, 5, 40, 30), in the units
        /// that GetROIThumbnail scales by 512 / 2^level.
        /// </summary>
        public Rectangle GetThumbnailROI()
        {
            int iROILeft = Int32.MaxValue;
            int iROITop = Int32.MaxValue;
            int iROIRight = Int32.MinValue;
            int iROIBottom = Int32.MinValue;

            if (strVersion == "1.10" || strVersion == "2.01")
            {
                FileSectionInfo fileSectionInfo1 = dicSliceInfo["SliceInfo"];
                iROILeft = Int32.Parse(fileSectionInfo1.dicSectionInfo["ROILeft"]);
                iROITop = Int32.Parse(fileSectionInfo1.dicSectionInfo["ROITop"]);
                iROIRight = Int32.Parse(fileSectionInfo1.dicSectionInfo["ROIRight"]);
                iROIBottom = Int32.Parse(fileSectionInfo1.dicSectionInfo["ROIBottom"]);
            }
            return new Rectangle(iROILeft, iROITop, iROIRight - iROILeft, iROIBottom - iROITop);
        }

        public MemoryStream GetThumbnail()
        {
            // Reads the Preview blob from the stream opened by OpenSlice, and returns null for
            // other versions. Only Seek and Read sit inside the lock, because the index lookups
            // touch no stream state.
            MemoryStream retMS = null;

            if (strVersion == "1.10" || strVersion == "2.01")
            {
                FileSectionInfo fileSectionPreview = dicSliceInfo["Preview"];
                long lThumbnailDataBegin = Int64.Parse(fileSectionPreview.dicSectionInfo["StartPosition"]);
                Int32 iPreviewDataLength = Int32.Parse(fileSectionPreview.dicSectionInfo["DataLength"]);
                Byte[] btImage;
                lock (lockRead)
                {
                    CheckDataRange(lThumbnailDataBegin, iPreviewDataLength);
                    fsSlice.Seek(lThumbnailDataBegin, SeekOrigin.Begin);
                    btImage = new Byte[iPreviewDataLength];//设置缓冲区的大小
                    fsSlice.Read(btImage, 0, iPreviewDataLength);
                }
                retMS = new MemoryStream(btImage);
            }

            return retMS;
        }

        //获取ROI范围的缩略图对象（原始比例）
        public Bitmap GetBitmapThumbnail()
        {
            // Decodes the Preview blob to a Bitmap, or returns null for an unrecognised version.
            // The MemoryStream is left open, because GDI+ needs a Bitmap's source stream for the
            // Bitmap's lifetime.
            Bitmap roiBitmap = null;
            if (strVersion == "1.10" || strVersion == "2.01")
            {
                FileSectionInfo fileSectionPreview = dicSliceInfo["Preview"];
                long lThumbnailDataBegin = Int64.Parse(fileSectionPreview.dicSectionInfo["StartPosition"]);
                Int32 iPreviewDataLength = Int32.Parse(fileSectionPreview.dicSectionInfo["DataLength"]);
                Byte[] btImage;
                lock (lockRead)
                {
                    CheckDataRange(lThumbnailDataBegin, iPreviewDataLength);
                    fsSlice.Seek(lThumbnailDataBegin, SeekOrigin.Begin);
                    btImage = new Byte[iPreviewDataLength];//设置缓冲区的大小
                    fsSlice.Read(btImage, 0, iPreviewDataLength);
                }

                roiBitmap = new Bitmap(new MemoryStream(btImage));
            }
            return roiBitmap;
        }

        //获取整个玻片的缩略图
        public Bitmap GetROIThumbnail()
        {
            //拼接级别、缩放比例的总倍数
            int iLevel = 6;
            // Level 6 reads tiles downscaled 64 times. A ScanZoom above 41 switches to level 7,
            // which halves every stitched dimension.
            if (float.Parse(dicSliceInfo["SliceInfo"].dicSectionInfo["ScanZoom"]) > 41)
            {
                iLevel = 7;
            }

            Bitmap bmpThumbnail = GetBitmapThumbnail();
            // The code treats one preview pixel as 512 level-0 pixels. A 100-pixel-wide preview
            // thus stands for 51200 columns; at level 6 that is 800 columns, which rounds up to 4
            // tiles of 256.
            int iCol = bmpThumbnail.Width * 512;
            int iRow = bmpThumbnail.Height * 512;
            // Only the preview's size is needed, so it is disposed right away.
            bmpThumbnail.Dispose();
            int iTempCol = (int)(iCol / System.Math.Pow(2.0, iLevel));
            int iTempRow = (int)(iRow / System.Math.Pow(2.0, iLevel));
            int iWithX = (int)System.Math.Ceiling(iTempCol / 256.0);
            int iHeightY = (int)System.Math.Ceiling(iTempRow / 256.0);

            //拼接大图            
            Bitmap mapTemp = new Bitmap(iWithX * 256, iHeightY * 256);
            // The canvas is a whole number of 256-pixel tiles, so it can be up to 255 pixels wider
            // or taller than the level image.
            Graphics g = Graphics.FromImage(mapTemp);

            for (int i = 0; i < iWithX; i++)
            {
                for (int j = 0; j < iHeightY; j++)
                {
                    // Tiles come from the default plane (0, or FlatNum / 2 in stacked mode); a
                    // tile missing from the index arrives as plain white, so gaps stay blank
                    // instead of failing.
                    Image imgTile = GetTileImage(iLevel, i, j);
                    // The decoded tile and its copy are both disposed on each pass, so only one
                    // tile is held at a time.
                    Bitmap bmpThumbnailPiece = new Bitmap(imgTile);
                    //截取矩形区域
                    Rectangle destR = new Rectangle(i * 256, j * 256, 256, 256);
                    Rectangle fromR = new Rectangle(0, 0, 256, 256);
                    g.DrawImage(bmpThumbnailPiece, destR, fromR, GraphicsUnit.Pixel);

                    bmpThumbnailPiece.Dispose();
                    imgTile.Dispose();
                }
            }
            g.Dispose();

            //根据ROI范围截取图片
            int iROILeft = Int32.MaxValue;
            int iROITop = Int32.MaxValue;
            int iROIRight = Int32.MinValue;
            int iROIBottom = Int32.MinValue;
            // The ROI edges come from SliceInfo, as in GetThumbnailROI.
            if (strVersion == "1.10" || strVersion == "2.01")
            {
                FileSectionInfo fileSectionInfo1 = dicSliceInfo["SliceInfo"];
                iROILeft = Int32.Parse(fileSectionInfo1.dicSectionInfo["ROILeft"]);
                iROITop = Int32.Parse(fileSectionInfo1.dicSectionInfo["ROITop"]);
                iROIRight = Int32.Parse(fileSectionInfo1.dicSectionInfo["ROIRight"]);
                iROIBottom = Int32.Parse(fileSectionInfo1.dicSectionInfo["ROIBottom"]);
            }

            // Scaled by the same 512 / 2^level factor as the canvas: ROILeft 10 at level 6 becomes
            // 10 * 512 / 64 = 80 canvas pixels.
            iROILeft = (Int32)(iROILeft * 512 / System.Math.Pow(2, iLevel));
            iROITop = (Int32)(iROITop * 512 / System.Math.Pow(2, iLevel));
            iROIRight = (Int32)(iROIRight * 512 / System.Math.Pow(2, iLevel));
            iROIBottom = (Int32)(iROIBottom * 512 / System.Math.Pow(2, iLevel));
            // The result is cut from the canvas at the scaled ROI, so its size is the ROI's size
            // at that level: edges 10 and 50 give 40 * 8 = 320 pixels wide at level 6.
            Bitmap retBmp = new Bitmap(iROIRight - iROILeft, iROIBottom - iROITop);
            Rectangle ROI = new Rectangle(iROILeft, iROITop, iROIRight - iROILeft, iROIBottom - iROITop);
            Rectangle Picture = new Rectangle(0, 0, iROIRight - iROILeft, iROIBottom - iROITop);
            Graphics g2 = Graphics.FromImage(retBmp);
            g2.DrawImage(mapTemp, Picture, ROI, GraphicsUnit.Pixel);
            g2.Dispose();

            mapTemp.Dispose();
            return retBmp;
        }

        //获取整个玻片的缩略图
        public byte[] GetOriginalPreviewByte()
        {
            // Re-encodes the original preview as JPEG, so the bytes returned are freshly encoded
            // rather than the blob stored in the file.
            Bitmap bmpOriginal = GetOriginalPreview();
            MemoryStream ms = new MemoryStream();
            bmpOriginal.Save(ms, ImageFormat.Jpeg);
            return ms.ToArray();
        }

        //获取OriginalPreview
        public Bitmap GetOriginalPreview()
        {
            Bitmap map = null;
            // Only 2.01 files have an OriginalPreview section; version 1.10 falls back to the
            // Preview image through GetBitmapThumbnail.
            if (strVersion == "2.01")
            {
                FileSectionInfo fileSectionPreview = dicSliceInfo["OriginalPreview"];
                long lThumbnailDataBegin = Int64.Parse(fileSectionPreview.dicSectionInfo["StartPosition"]);
                Int32 iPreviewDataLength = Int32.Parse(fileSectionPreview.dicSectionInfo["DataLength"]);
                Byte[] btImage;
                lock (lockRead)
                {
                    CheckDataRange(lThumbnailDataBegin, iPreviewDataLength);
                    fsSlice.Seek(lThumbnailDataBegin, SeekOrigin.Begin);
                    btImage = new Byte[iPreviewDataLength];//设置缓冲区的大小
                    fsSlice.Read(btImage, 0, iPreviewDataLength);
                }
                map = new Bitmap(new MemoryStream(btImage));
            }
            else
            {
                map = GetBitmapThumbnail();
            }

            return map;
        }

        public MemoryStream GetTileMS(Int32 iLevel, Int32 iX, Int32 iY)
        {
            // Returns the stored bytes of one tile from the default focal plane: plane 0 in modes
            // 0 and 2, otherwise the middle plane FlatNum / 2. A tile missing from the index comes
            // back as a 256 x 256 white JPEG, and either way the stream is returned at Position 0.
            MemoryStream retMS = new MemoryStream();

            string strKey = "";
            if (strVersion == "1.10")
            {
                if (ScanMode == 0 || ScanMode == 2)
                {
                    // Version 1.10 keys are plane,level,x,y: level 3, tile (4, 5) in mode 0 is
                    // "0,3,4,5".
                    strKey = "0" + "," + iLevel.ToString() + "," + iX.ToString() + "," + iY.ToString();
                }
                else
                {
                    // Integer division picks the middle plane: FlatNum 5 gives 2, and FlatNum 4
                    // also gives 2.
                    strKey = (FlatNum / 2).ToString() + "," + iLevel.ToString() + "," + iX.ToString() + "," + iY.ToString();
                }
            }
            else if (strVersion == "2.01")
            {
                if (ScanMode == 0 || ScanMode == 2)
                {
                    // Version 2.01 keys start with the location channel: channel 0, level 3, tile
                    // (4, 5) in mode 0 is "0,0,3,4,5".
                    strKey = iLocationChannelId.ToString() + ",0," + iLevel.ToString() + "," + iX.ToString() + "," + iY.ToString();
                }
                else
                {
                    strKey = iLocationChannelId.ToString() + "," + (FlatNum / 2).ToString() + "," + iLevel.ToString() + "," + iX.ToString() + "," + iY.ToString();
                }
            }

            // For any other version strKey stays empty, so the lookup misses and the white tile is
            // returned.
            if (dicFile.ContainsKey(strKey))
            {
                FileSectionInfo fileSectionDataIndex = dicFile[strKey];
                Int64 iDataIndex1 = Int64.Parse(fileSectionDataIndex.dicSectionInfo["StartPosition"]);
                Int32 iDataLength1 = Int32.Parse(fileSectionDataIndex.dicSectionInfo["DataLength"]);

                Byte[] btImage;
                lock (lockRead)
                {
                    // An index entry that points past the end throws InvalidDataException, which
                    // reaches the caller because nothing here catches it.
                    CheckDataRange(iDataIndex1, iDataLength1);
                    fsSlice.Seek(iDataIndex1, SeekOrigin.Begin);
                    btImage = new Byte[iDataLength1];
                    fsSlice.Read(btImage, 0, iDataLength1);
                }
                retMS = new MemoryStream(btImage);
            }
            else
            {
                Bitmap bmpWhiteBk = new Bitmap(256, 256);
                Graphics g = Graphics.FromImage(bmpWhiteBk);
                g.FillRectangle(Brushes.White, new Rectangle(0, 0, 256, 256));
                // Saving leaves the stream at its end, which is why Position is reset before
                // returning.
                bmpWhiteBk.Save(retMS, ImageFormat.Jpeg);
                g.Dispose();
                bmpWhiteBk.Dispose();
            }
            retMS.Position = 0;
            return retMS;

        }

        public MemoryStream GetTileMS(Int32 iLevel, Int32 iFlat, Int32 iX, Int32 iY)
        {
            // Same as the three-argument overload, except that in stacked mode the caller picks
            // the plane. In modes 0 and 2, iFlat is ignored and plane 0 is read.
            MemoryStream retMS = new MemoryStream();

            string strKey = "";
            if (strVersion == "1.10")
            {
                if (ScanMode == 0 || ScanMode == 2)
                {
                    strKey = "0" + "," + iLevel.ToString() + "," + iX.ToString() + "," + iY.ToString();
                }
                else
                {
                    strKey = iFlat.ToString() + "," + iLevel.ToString() + "," + iX.ToString() + "," + iY.ToString();
                }
            }
            else if (strVersion == "2.01")
            {
                if (ScanMode == 0 || ScanMode == 2)
                {
                    strKey = iLocationChannelId.ToString() + ",0," + iLevel.ToString() + "," + iX.ToString() + "," + iY.ToString();
                }
                else
                {
                    strKey = iLocationChannelId.ToString() + "," + iFlat.ToString() + "," + iLevel.ToString() + "," + iX.ToString() + "," + iY.ToString();
                }
            }

            if (dicFile.ContainsKey(strKey))
            {
                FileSectionInfo fileSectionDataIndex = dicFile[strKey];
                Int64 iDataIndex1 = Int64.Parse(fileSectionDataIndex.dicSectionInfo["StartPosition"]);
                Int32 iDataLength1 = Int32.Parse(fileSectionDataIndex.dicSectionInfo["DataLength"]);

                Byte[] btImage;
                lock (lockRead)
                {
                    CheckDataRange(iDataIndex1, iDataLength1);
                    fsSlice.Seek(iDataIndex1, SeekOrigin.Begin);
                    btImage = new Byte[iDataLength1];
                    fsSlice.Read(btImage, 0, iDataLength1);
                }
                retMS = new MemoryStream(btImage);
                btImage = null;
            }
            else
            {
                Bitmap bmpWhiteBk = new Bitmap(256, 256);
                Graphics g = Graphics.FromImage(bmpWhiteBk);
                g.FillRectangle(Brushes.White, new Rectangle(0, 0, 256, 256));
                bmpWhiteBk.Save(retMS, ImageFormat.Jpeg);
                g.Dispose();
                bmpWhiteBk.Dispose();
            }
            retMS.Position = 0;
            return retMS;
        }

        //获取荧光通道byte数组
        public byte[] GetTileByte(Int32 iFluorescenceId, Int32 iLevel, Int32 iFlat, Int32 iX, Int32 iY)
        {
            // Raw bytes of one fluorescence channel tile. It returns null for version 1.10, which
            // has no channel keys, and for a key absent from the index; unlike the stream
            // overloads, it produces no filler tile.
            byte[] btTileArray = null;
            string strKey = "";
            if (strVersion == "1.10")
            {
                return btTileArray;
            }
            else if (strVersion == "2.01")
            {
                if (ScanMode == 0 || ScanMode == 2)
                {
                    // In modes 0 and 2 the plane part is fixed at 0, so iFlat matters only in
                    // stacked mode.
                    strKey = iFluorescenceId.ToString() + ",0," + iLevel.ToString() + "," + iX.ToString() + "," + iY.ToString();
                }
                else
                {
                    strKey = iFluorescenceId.ToString() + "," + iFlat.ToString() + "," + iLevel.ToString() + "," + iX.ToString() + "," + iY.ToString();
                }
            }

            if (dicFile.ContainsKey(strKey))
            {
                FileSectionInfo fileSectionDataIndex = dicFile[strKey];
                Int64 iDataIndex1 = Int64.Parse(fileSectionDataIndex.dicSectionInfo["StartPosition"]);
                Int32 iDataLength1 = Int32.Parse(fileSectionDataIndex.dicSectionInfo["DataLength"]);
                lock (lockRead)
                {
                    CheckDataRange(iDataIndex1, iDataLength1);
                    fsSlice.Seek(iDataIndex1, SeekOrigin.Begin);
                    btTileArray = new Byte[iDataLength1];
                    fsSlice.Read(btTileArray, 0, iDataLength1);
                }
            }
            else
            {
                btTileArray = null;
            }
            return btTileArray;
        }

        public MemoryStream GetTileMS(Int32 iFluorescenceId, Int32 iLevel, Int32 iFlat, Int32 iX, Int32 iY)
        {
            // Stream form of GetTileByte. A 1.10 file yields an empty stream, and a missing tile
            // yields a 256 x 256 black JPEG, black rather than the white used by the other
            // overloads.
            MemoryStream retMS = new MemoryStream();

            string strKey = "";
            if (strVersion == "1.10")
            {
                return retMS;
            }
            else if (strVersion == "2.01")
            {
                if (ScanMode == 0 || ScanMode == 2)
                {
                    strKey = iFluorescenceId.ToString() + ",0," + iLevel.ToString() + "," + iX.ToString() + "," + iY.ToString();
                }
                else
                {
                    strKey = iFluorescenceId.ToString() + "," + iFlat.ToString() + "," + iLevel.ToString() + "," + iX.ToString() + "," + iY.ToString();
                }
            }

            if (dicFile.ContainsKey(strKey))
            {
                FileSectionInfo fileSectionDataIndex = dicFile[strKey];
                Int64 iDataIndex1 = Int64.Parse(fileSectionDataIndex.dicSectionInfo["StartPosition"]);
                Int32 iDataLength1 = Int32.Parse(fileSectionDataIndex.dicSectionInfo["DataLength"]);

                Byte[] btImage;
                lock (lockRead)
                {
                    CheckDataRange(iDataIndex1, iDataLength1);
                    fsSlice.Seek(iDataIndex1, SeekOrigin.Begin);
                    btImage = new Byte[iDataLength1];
                    fsSlice.Read(btImage, 0, iDataLength1);
                }
                retMS = new MemoryStream(btImage);
                btImage = null;
            }
            else
            {
                Bitmap bmpBlackBk = new Bitmap(256, 256);
                Graphics g = Graphics.FromImage(bmpBlackBk);
                g.FillRectangle(Brushes.Black, new Rectangle(0, 0, 256, 256));
                bmpBlackBk.Save(retMS, ImageFormat.Jpeg);
                g.Dispose();
                bmpBlackBk.Dispose();
            }
            retMS.Position = 0;
            return retMS;
        }

        public Image GetTileImage(Int32 iLevel, Int32 iX, Int32 iY)
        {
            // Decodes the tile stream from GetTileMS. The stream is not disposed, because
            // Image.FromStream needs it for the image's lifetime; the caller owns and disposes the
            // Image.
            Image image = null;
            MemoryStream msTile = GetTileMS(iLevel, iX, iY);
            if (msTile == null)
            {
                image = new Bitmap(256, 256);
                Graphics g = Graphics.FromImage(image);
                g.FillRectangle(Brushes.White, new Rectangle(0, 0, 256, 256));
            }
            else
            {
                image = Image.FromStream(msTile);
            }

            return image;
        }

        public Image GetTileImage(Int32 iLevel, Int32 iFlat, Int32 iX, Int32 iY)
        {
            // Plane-selecting form; decoding and stream lifetime work as in GetTileImage(level, x,
            // y).
            Image image = null;
            MemoryStream msTile = GetTileMS(iLevel, iFlat, iX, iY);
            if (msTile == null)
            {
                image = new Bitmap(256, 256);
                Graphics g = Graphics.FromImage(image);
                g.FillRectangle(Brushes.White, new Rectangle(0, 0, 256, 256));
            }
            else
            {
                image = Image.FromStream(msTile);
            }

            return image;
        }

        //获取荧光通道图片
        public Image GetTileImage(Int32 iFluorescenceId, Int32 iLevel, Int32 iFlat, Int32 iX, Int32 iY)
        {
            // Fluorescence form; a missing channel tile arrives as the black filler from the
            // five-argument GetTileMS.
            Image image = null;
            MemoryStream msTile = GetTileMS(iFluorescenceId, iLevel, iFlat, iX, iY);
            if (msTile == null)
            {
                image = new Bitmap(256, 256);
                Graphics g = Graphics.FromImage(image);
                g.FillRectangle(Brushes.Black, new Rectangle(0, 0, 256, 256));
            }
            else
            {
                image = Image.FromStream(msTile);
            }

            return image;
        }

        public float dMicronPixel()
        {
            // Level-0 pixel size in micrometres, read from SliceInfo "MicrometersPerPixel" for the
            // two known versions.
            float fmapping = 1.0f;
            if (strVersion == "1.10" || strVersion == "2.01")
            {
                FileSectionInfo fileSectionInfo1 = dicSliceInfo["SliceInfo"];
                fmapping = float.Parse(fileSectionInfo1.dicSectionInfo["MicrometersPerPixel"]);
            }
            else
            {
                fmapping = Single.Parse(dicFile["SliceInfo"].dicSectionInfo["MicrometersPerPixel"]);
            }

            return fmapping;
        }

        public byte[] GetBarcodeByte()
        {
            // Raw Barcode blob from the stream opened by OpenSlice, or null for other versions.
            byte[] btBarcodeArray = null;
            if (strVersion == "1.10" || strVersion == "2.01")
            {
                FileSectionInfo fileSectionPreview = dicSliceInfo["Barcode"];
                long lThumbnailDataBegin = Int64.Parse(fileSectionPreview.dicSectionInfo["StartPosition"]);
                Int32 iPreviewDataLength = Int32.Parse(fileSectionPreview.dicSectionInfo["DataLength"]);
                lock (lockRead)
                {
                    CheckDataRange(lThumbnailDataBegin, iPreviewDataLength);
                    fsSlice.Seek(lThumbnailDataBegin, SeekOrigin.Begin);
                    btBarcodeArray = new Byte[iPreviewDataLength];//设置缓冲区的大小
                    fsSlice.Read(btBarcodeArray, 0, iPreviewDataLength);
                }
            }

            return btBarcodeArray;
        }

        public MemoryStream GetBarcode()
        {
            // Stream form of GetBarcodeByte. Unlike GetBarcode(string), it reuses the indexes and
            // stream from OpenSlice instead of reopening the file.
            MemoryStream retMS = null;

            if (strVersion == "1.10" || strVersion == "2.01")
            {
                FileSectionInfo fileSectionPreview = dicSliceInfo["Barcode"];
                long lThumbnailDataBegin = Int64.Parse(fileSectionPreview.dicSectionInfo["StartPosition"]);
                Int32 iPreviewDataLength = Int32.Parse(fileSectionPreview.dicSectionInfo["DataLength"]);
                Byte[] btImage;
                lock (lockRead)
                {
                    CheckDataRange(lThumbnailDataBegin, iPreviewDataLength);
                    fsSlice.Seek(lThumbnailDataBegin, SeekOrigin.Begin);
                    btImage = new Byte[iPreviewDataLength];//设置缓冲区的大小
                    fsSlice.Read(btImage, 0, iPreviewDataLength);
                }

                retMS = new MemoryStream(btImage);
            }

            return retMS;
        }

        public Size GetViewSize()
        {
            // ViewWidth and ViewHeight from SliceInfo, with no overlap removed.
            FileSectionInfo sectionInfo = dicSliceInfo["SliceInfo"];
            return new Size(Int32.Parse(sectionInfo.dicSectionInfo["ViewWidth"]), Int32.Parse(sectionInfo.dicSectionInfo["ViewHeight"]));
        }

        public Size GetOverLapViewSize()
        {
            // View size minus overlap on each axis: 1000 x 800 with a 100 x 80 overlap gives 900 x
            // 720.
            FileSectionInfo sectionInfo = dicSliceInfo["SliceInfo"];
            return new Size(Int32.Parse(sectionInfo.dicSectionInfo["ViewWidth"]) - Int32.Parse(sectionInfo.dicSectionInfo["OverLappingWidth"]), Int32.Parse(sectionInfo.dicSectionInfo["ViewHeight"]) - Int32.Parse(sectionInfo.dicSectionInfo["OverLappingHeight"]));
        }

        public string GetViewInfo(String strViewInfoKey)
        {
            // Throws KeyNotFoundException for a key that is not in the view block.
            return dicViewInfo[strViewInfoKey];
        }

        public Dictionary<String, String> GetAllViewInfo()
        {
            // Returns the live dictionary, so edits by the caller change this instance's view info
            // until the next OpenSlice clears it.
            return dicViewInfo;
        }

        public Dictionary<String, FileSectionInfo> GetSlideInfo()
        {
            // Also the live dictionary; sections added through it are among those that EndSlice
            // writes.
            return dicSliceInfo;
        }

        public string GetSliceInfo()
        {
            // Joins SliceInfo fields with '|' in a fixed order, so readers split by position. A
            // missing optional key leaves an empty field, FocusTime and EnhanceTime leave a single
            // space, and keys read without a check (SliceVersion, ObjectiveLens, ImageFormat and
            // others) throw if absent.
            string strSliceInfo = "";

            FileSectionInfo fileSectionInfo1 = dicSliceInfo["SliceInfo"];
            strSliceInfo = fileSectionInfo1.dicSectionInfo["SliceVersion"];
            if (fileSectionInfo1.dicSectionInfo.ContainsKey("SerialNumber"))
            {
                strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["SerialNumber"];
            }
            else
            {
                strSliceInfo += "|";
            }

            if (fileSectionInfo1.dicSectionInfo.ContainsKey("ProductType"))
            {
                strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["ProductType"];
            }
            else
            {
                strSliceInfo += "|";
            }

            if (fileSectionInfo1.dicSectionInfo.ContainsKey("ScanCameraType"))
            {
                strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["ScanCameraType"];
            }
            else
            {
                strSliceInfo += "|";
            }

            if (fileSectionInfo1.dicSectionInfo.ContainsKey("PreviewCameraType"))
            {
                strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["PreviewCameraType"];
            }
            else
            {
                strSliceInfo += "|";
            }

            if (fileSectionInfo1.dicSectionInfo.ContainsKey("ObjectiveName"))
            {
                strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["ObjectiveName"];
            }
            else
            {
                strSliceInfo += "|";
            }

            strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["ObjectiveLens"];

            if (fileSectionInfo1.dicSectionInfo.ContainsKey("Interface"))
            {
                strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["Interface"];
            }
            else
            {
                strSliceInfo += "|";
            }

            strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["ImageFormat"];
            strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["ImageQuality"];
            strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["FocusInterval"];
            strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["MicrometersPerPixel"];
            strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["ScanZoom"];

            // Uses the cached ScanMode rather than the text in SliceInfo: 0 gets the single-layer
            // label, 1 the Z-stack label, and any other value the Z-fusion label.
            if (iScanMode == 0)
            {
                strSliceInfo += "|单层扫描";
            }
            else if (iScanMode == 1)
            {
                strSliceInfo += "|Z轴堆叠";
            }
            else
            {
                strSliceInfo += "|Z轴融合";
            }

            strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["FlatNum"];
            strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["MLZStep"];

            if (fileSectionInfo1.dicSectionInfo.ContainsKey("SliceSize"))
            {
                strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["SliceSize"];
            }
            else
            {
                strSliceInfo += "|";
            }
            strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["CreateDateTime"];

            if (fileSectionInfo1.dicSectionInfo.ContainsKey("FocusTime"))
            {
                strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["FocusTime"];
            }
            else
            {
                strSliceInfo += "| ";
            }

            if (fileSectionInfo1.dicSectionInfo.ContainsKey("EnhanceTime"))
            {
                strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["EnhanceTime"];
            }
            else
            {
                strSliceInfo += "| ";
            }

            strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["ScanTime"];

            // SlideScore is appended only when present, so without it the string has one field
            // fewer, unlike the other optional fields.
            if (fileSectionInfo1.dicSectionInfo.ContainsKey("SlideScore"))
            {
                strSliceInfo += "|" + fileSectionInfo1.dicSectionInfo["SlideScore"];
            }

            return strSliceInfo;
        }

        public Image GetScaleImage(Single fScale, int iStartX, int iStartY, int iWidth, int iHeight)
        {
            // Renders a region at a requested magnification. iStartX, iStartY, iWidth and iHeight
            // are output pixels measured from the ROI's corner, and fScale is the wanted zoom
            // compared with the scan's ScanZoom.
            FileSectionInfo fileSectionInfo1 = dicSliceInfo["SliceInfo"];
            float fScale0 = Single.Parse(fileSectionInfo1.dicSectionInfo["ScanZoom"]);
            // Picks the pyramid level nearest the request. ScanZoom 40 and fScale 10 give log2(4)
            // = 2, so level 2 at zoom 10; fScale 15 gives 1.415, which rounds to level 1 at zoom
            // 20.
            int iLevel = Convert.ToInt32(Math.Log(fScale0 / fScale, 2));
            // fScale1 / fScale is the number of level pixels per output pixel; in the fScale 15
            // case it is 20 / 15, about 1.33.
            float fScale1 = (float)(fScale0 / Math.Pow(2, iLevel));
            int iROILeft = Int32.Parse(fileSectionInfo1.dicSectionInfo["ROILeft"]);
            int iROITop = Int32.Parse(fileSectionInfo1.dicSectionInfo["ROITop"]);

            // Adds the ROI corner, scaled to the level as in GetROIThumbnail, to the request
            // offset converted to level pixels. ROILeft 10 at level 1 is 2560, and iStartX 100 at
            // ratio 1.33 adds 133, giving 2693.
            float fStartX1 = (float)(iROILeft * 512 / Math.Pow(2, iLevel) + iStartX * fScale1 / fScale);
            float fStartY1 = (float)(iROITop * 512 / Math.Pow(2, iLevel) + iStartY * fScale1 / fScale);

            // Splits the start into a tile index and an offset within that tile: 2693 / 256 gives
            // tile 10 and offset 133.
            int i = (int)(fStartX1 / 256);
            int j = (int)(fStartY1 / 256);
            int iOffsetX = (int)(fStartX1 - i * 256);
            int iOffsetY = (int)(fStartY1 - j * 256);
            // The tiles to stitch reach from that offset to the region's end.
            int iWith = (int)Math.Ceiling((iOffsetX + iWidth * fScale1 / fScale) / 256.0);
            int iHeight1 = (int)Math.Ceiling((iOffsetY + iHeight * fScale1 / fScale) / 256.0);
            // Size of the region in level pixels, truncated: a 300 x 200 request at ratio 1.33
            // reads 400 x 266.
            int iLevelWidth = (int)(iWidth * fScale1 / fScale);
            int iLevelHeight = (int)(iHeight * fScale1 / fScale);

            //拼接大图            
            Bitmap mapTemp = new Bitmap(iWith * 256, iHeight1 * 256);
            Graphics g = Graphics.FromImage(mapTemp);

            for (int m = 0; m < iWith; m++)
            {
                for (int n = 0; n < iHeight1; n++)
                {
                    // Tiles come from the default plane, and any tile outside the index is drawn
                    // white.
                    Image imgTile = GetTileImage(iLevel, i + m, j + n);
                    Bitmap bmpThumbnailPiece = new Bitmap(imgTile);
                    //截取矩形区域
                    Rectangle destR = new Rectangle(m * 256, n * 256, 256, 256);
                    Rectangle fromR = new Rectangle(0, 0, 256, 256);
                    g.DrawImage(bmpThumbnailPiece, destR, fromR, GraphicsUnit.Pixel);
                    bmpThumbnailPiece.Dispose();
                    imgTile.Dispose();

                }
            }
            g.Dispose();

            //根据ROI范围截取图片
            Bitmap retBmp = new Bitmap(iLevelWidth, iLevelHeight);
            // Crops the region out of the stitched tiles, starting at the in-tile offset.
            Rectangle ROI = new Rectangle(iOffsetX, iOffsetY, iLevelWidth, iLevelHeight);
            Rectangle Picture = new Rectangle(0, 0, iLevelWidth, iLevelHeight);
            Graphics g2 = Graphics.FromImage(retBmp);
            g2.DrawImage(mapTemp, Picture, ROI, GraphicsUnit.Pixel);
            mapTemp.Dispose();
            g2.Dispose();
            // Final resample from level size to the requested size, such as 400 x 266 down to 300
            // x 200; when the level zoom equals fScale the ratio is 1 and this step only copies.
            Bitmap outImage = new Bitmap(iWidth, iHeight);
            Graphics g3 = Graphics.FromImage(outImage);
            g3.InterpolationMode = InterpolationMode.Default;
            g3.SmoothingMode = SmoothingMode.AntiAlias;
            g3.DrawImage(retBmp, new Rectangle(0, 0, iWidth, iHeight), new Rectangle(0, 0, iLevelWidth, iLevelHeight), GraphicsUnit.Pixel);
            retBmp.Dispose();
            g3.Dispose();

            return outImage;
        }

        public List<MarkInfo> GetMark()
        {
            // Lists marks from the additional block in dictionary enumeration order; each Mark_
            // section must hold all four keys, or this throws.
            List<MarkInfo> lstMark = new List<MarkInfo>();
            foreach (string strKey in dicAdditionalInfo.Keys)
            {
                FileSectionInfo fileSectionInfo = dicAdditionalInfo[strKey];
                if (fileSectionInfo.strSectionName.IndexOf("Mark_") == 0)
                {
                    MarkInfo markInfo = new MarkInfo();
                    // The id is everything after the first underscore, so "Mark_ab_cd" gives
                    // "ab_cd".
                    markInfo.strId = fileSectionInfo.strSectionName.Substring(fileSectionInfo.strSectionName.IndexOf("_") + 1);
                    markInfo.strName = fileSectionInfo.dicSectionInfo["MarkName"];
                    markInfo.strShape = fileSectionInfo.dicSectionInfo["MarkShape"];
                    markInfo.strDescription = fileSectionInfo.dicSectionInfo["MarkDescription"];
                    markInfo.strInfo = fileSectionInfo.dicSectionInfo["MarkInfo"];
                    lstMark.Add(markInfo);
                }
            }
            return lstMark;
        }

        public string SaveMarkInfo(string strName, string strShape, string strDescription, string strMarkInfo)
        {
            // An "N"-format GUID is 32 hex digits with no hyphens, so the id has no underscore and
            // GetMark recovers it unchanged.
            string strId = Guid.NewGuid().ToString("N");
            FileSectionInfo fileSectionInfo = new FileSectionInfo();
            fileSectionInfo.strSectionName = "Mark_" + strId;
            fileSectionInfo.dicSectionInfo = new Dictionary<string, string>();
            fileSectionInfo.dicSectionInfo.Add("MarkName", strName);
            fileSectionInfo.dicSectionInfo.Add("MarkShape", strShape);
            fileSectionInfo.dicSectionInfo.Add("MarkDescription", strDescription);
            fileSectionInfo.dicSectionInfo.Add("MarkInfo", strMarkInfo);
            dicAdditionalInfo.Add(fileSectionInfo.strSectionName, fileSectionInfo);
            // The change goes to disk at once, which needs fsSlice open on a file loaded by
            // OpenSlice.
            WriteAdditionalInfo();
            return strId;
        }

        public int DeleteMarkInfo(string strMarkId)
        {
            string strSectionName = "Mark_" + strMarkId;
            // Removing an unknown id does nothing, yet the block is still rewritten and 0 is
            // returned.
            dicAdditionalInfo.Remove(strSectionName);
            WriteAdditionalInfo();
            return 0;
        }

        public int ModifyMarkInfo(string strMarkId, string strName, string strShape, string strDescription, string strMarkInfo)
        {
            string strSectionName = "Mark_" + strMarkId;
            FileSectionInfo fileSectionInfo = new FileSectionInfo();
            fileSectionInfo.strSectionName = strSectionName;
            fileSectionInfo.dicSectionInfo = new Dictionary<string, string>();
            fileSectionInfo.dicSectionInfo.Add("MarkName", strName);
            fileSectionInfo.dicSectionInfo.Add("MarkShape", strShape);
            fileSectionInfo.dicSectionInfo.Add("MarkDescription", strDescription);
            fileSectionInfo.dicSectionInfo.Add("MarkInfo", strMarkInfo);
            // Remove followed by Add makes this an upsert: an unknown id creates a new mark under
            // that id.
            dicAdditionalInfo.Remove(strSectionName);
            dicAdditionalInfo.Add(fileSectionInfo.strSectionName, fileSectionInfo);
            WriteAdditionalInfo();
            return 0;
        }

        public List<CommonInfo> GetCommonInfoList()
        {
            // Same pattern as GetMark, applied to "Common_" sections, each of which needs
            // CommonName, DataType and DataValue.
            List<CommonInfo> lstCommonInfo = new List<CommonInfo>();
            foreach (string strKey in dicAdditionalInfo.Keys)
            {
                FileSectionInfo fileSectionInfo = dicAdditionalInfo[strKey];
                if (fileSectionInfo.strSectionName.IndexOf("Common_") == 0)
                {
                    CommonInfo commonInfo = new CommonInfo();
                    commonInfo.strCommonInfoId = fileSectionInfo.strSectionName.Substring(fileSectionInfo.strSectionName.IndexOf("_") + 1);
                    commonInfo.strCommonName = fileSectionInfo.dicSectionInfo["CommonName"];
                    commonInfo.strDataType = fileSectionInfo.dicSectionInfo["DataType"];
                    commonInfo.strDataValue = fileSectionInfo.dicSectionInfo["DataValue"];
                    lstCommonInfo.Add(commonInfo);
                }
            }
            return lstCommonInfo;
        }

        public string CreateCommonInfo(string strCommonName, string strDataType, string strDataValue)
        {
            // Ids are built as in SaveMarkInfo, and the entry is written to disk before the id is
            // returned.
            string strId = Guid.NewGuid().ToString("N");
            FileSectionInfo fileSectionInfo = new FileSectionInfo();
            fileSectionInfo.strSectionName = "Common_" + strId;
            fileSectionInfo.dicSectionInfo = new Dictionary<string, string>();
            fileSectionInfo.dicSectionInfo.Add("CommonName", strCommonName);
            fileSectionInfo.dicSectionInfo.Add("DataType", strDataType);
            fileSectionInfo.dicSectionInfo.Add("DataValue", strDataValue);
            dicAdditionalInfo.Add(fileSectionInfo.strSectionName, fileSectionInfo);
            WriteAdditionalInfo();
            return strId;
        }

        public int DeleteCommonInfo(string strCommonId)
        {
            string strSectionName = "Common_" + strCommonId;
            // As with marks, an unknown id still triggers a rewrite.
            dicAdditionalInfo.Remove(strSectionName);
            WriteAdditionalInfo();
            return 0;
        }

        public int ModifyCommonInfo(string strCommonId, string strCommonName, string strDataType, string strDataValue)
        {
            string strSectionName = "Common_" + strCommonId;
            FileSectionInfo fileSectionInfo = new FileSectionInfo();
            fileSectionInfo.strSectionName = strSectionName;
            fileSectionInfo.dicSectionInfo = new Dictionary<string, string>();
            fileSectionInfo.dicSectionInfo.Add("CommonName", strCommonName);
            fileSectionInfo.dicSectionInfo.Add("DataType", strDataType);
            fileSectionInfo.dicSectionInfo.Add("DataValue", strDataValue);
            // An upsert, like ModifyMarkInfo.
            dicAdditionalInfo.Remove(strSectionName);
            dicAdditionalInfo.Add(fileSectionInfo.strSectionName, fileSectionInfo);
            WriteAdditionalInfo();
            return 0;
        }

        /// <summary>
        /// Starts a new slide file of the given version. Data added with AddSliceData is written
        /// first; EndSlice then writes the index blocks and the trailer that OpenSlice reads.
        /// </summary>
        public void CreateSlice(string strFileName, string strNewVersion)
        {
            // FileMode.Create below truncates any existing file of that name.
            CloseSlice();
            dicSliceInfo.Clear();
            dicFile.Clear();
            dicViewInfo.Clear();
            dicAdditionalInfo.Clear();
            // Set here because EndSlice writes it into the trailer and the getters use it to
            // choose key formats.
            strVersion = strNewVersion;
            fsSlice = new FileStream(strFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
        }

        /// <summary>
        /// Writes one data block and records where it lies: a tile key such as "0,1,2,3" goes into
        /// the data index, any other name (Preview, Barcode) into the slice info.
        /// </summary>
        public void AddSliceData(string strSectionName, byte[] btData, bool bTile)
        {
            FileSectionInfo fileSectionInfo = new FileSectionInfo();
            fileSectionInfo.strSectionName = strSectionName;
            fileSectionInfo.dicSectionInfo = new Dictionary<string, string>();
            // Position is taken before Write, so StartPosition points at the first byte of this
            // blob.
            fileSectionInfo.dicSectionInfo.Add("StartPosition", fsSlice.Position.ToString());
            fileSectionInfo.dicSectionInfo.Add("DataLength", btData.Length.ToString());
            fsSlice.Write(btData, 0, btData.Length);
            if (bTile)
            {
                // Indexer assignment, so adding the same name twice keeps only the later blob's
                // entry.
                dicFile[strSectionName] = fileSectionInfo;
            }
            else
            {
                dicSliceInfo[strSectionName] = fileSectionInfo;
            }
        }

        /// <summary>
        /// Writes the slice info (with dicNewSliceInfo as its "SliceInfo" section), the data index,
        /// an empty view block and an empty additional block with the trailer, then closes the file.
        /// </summary>
        public void EndSlice(Dictionary<string, string> dicNewSliceInfo)
        {
            // Replaces any SliceInfo section with dicNewSliceInfo, which is stored by reference
            // and not copied. It must hold FlatNum and ScanMode as integer text for OpenSlice to
            // reopen the file.
            FileSectionInfo fileSectionInfo = new FileSectionInfo();
            fileSectionInfo.strSectionName = "SliceInfo";
            fileSectionInfo.dicSectionInfo = dicNewSliceInfo;
            dicSliceInfo["SliceInfo"] = fileSectionInfo;
            BinaryWriter bw = new BinaryWriter(fsSlice, Encoding.Unicode);
            // The order fixes the layout: slice info, tile index, an empty view block, then the
            // additional block and trailer. Each end position is recorded so that the trailer can
            // point back to it.
            lSliceInfoEndPosition = WriteSections(bw, dicSliceInfo.Values);
            lEndPosition = WriteSections(bw, dicFile.Values);
            lViewEndPosition = WriteSections(bw, new List<FileSectionInfo>());
            // The additional block starts right after the view block's pair, so
            // WriteAdditionalInfo seeks to where the stream already is.
            lMarkStartPosition = fsSlice.Position;
            WriteAdditionalInfo();
            // CloseSlice sets fsSlice to null, so the file must be opened with OpenSlice before
            // marks or common entries can be added.
            CloseSlice();
        }

        /// <summary>
        /// Writes the sections, then their encrypted start and count, and returns the position of
        /// that pair, which is the block's end position in the trailer.
        /// </summary>
        private long WriteSections(BinaryWriter bw, ICollection<FileSectionInfo> listSections)
        {
            // Start of the first section; it is written encrypted after the sections, so a reader
            // at the end position can seek back here.
            long lStartPosition = fsSlice.Position;
            foreach (FileSectionInfo fileSectionInfo in listSections)
            {
                SaveString(bw, fileSectionInfo.strSectionName);
                // The entry count is a four-byte Int32, which the reader takes with ReadInt32.
                bw.Write(fileSectionInfo.dicSectionInfo.Count);
                foreach (string strInfoName in fileSectionInfo.dicSectionInfo.Keys)
                {
                    SaveString(bw, strInfoName);
                    SaveString(bw, fileSectionInfo.dicSectionInfo[strInfoName]);
                }
            }
            // Flushed so that Position counts every byte written before it is taken as the end
            // position.
            bw.Flush();
            long lBlockEndPosition = fsSlice.Position;
            SaveString(bw, EncryptString(lStartPosition.ToString()));
            SaveString(bw, EncryptString(listSections.Count.ToString()));
            return lBlockEndPosition;
        }

        /// <summary>
        /// Static, so all DorlaZa instances share this one lock. Each Seek and Read on fsSlice
        /// must run as one unit, because another thread moving the position in between would make
        /// the read return the wrong bytes.
        /// </summary>
        private static readonly object lockRead = new object();

        /// <summary>
        /// First part of 2.01 tile keys in the GetTileMS overloads that take no channel argument;
        /// it is 0 unless a Fluorescence section sets it.
        /// </summary>
        private int iLocationChannelId = 0;

        private void WriteAdditionalInfo()
        {
            // Held for the whole rewrite so that no tile read moves fsSlice.Position between the
            // Seek and the writes.
            lock (lockRead)
            {
                // Overwrites from the additional block's start; the tile data and the other blocks
                // before it are left untouched.
                fsSlice.Seek(lMarkStartPosition, SeekOrigin.Begin);
                BinaryWriter bw = new BinaryWriter(fsSlice, Encoding.Unicode);
                //1、写入附加信息结束位置、序号
                lAdditionalEndPosition = WriteSections(bw, dicAdditionalInfo.Values);

                //2、写入切片信息位置的结束位置	
                //3、写入数据索引的结束位置
                //4、写入视野信息的结束位置
                //5、写入附加信息的结束位置
                bw.Write(lSliceInfoEndPosition);
                bw.Write(lEndPosition);
                bw.Write(lViewEndPosition);
                bw.Write(lAdditionalEndPosition);
                bw.Flush();

                //6、写入切片文件结束信息，版本号存储的结束位置
                long lVersionPosition = fsSlice.Position;

                // The version string's position becomes the final 8 bytes of the file, which every
                // open reads first.
                SaveString(bw, strVersion);
                bw.Write(lVersionPosition);

                bw.Flush();
                // Truncates whatever a previous, longer block and trailer left behind; without
                // this, the file's last eight bytes would not be this trailer's version position.
                fsSlice.SetLength(fsSlice.Position);
            }
        }

        /// <summary>
        /// Writes the length prefix that GetCStringLength reads, then the text as UTF-16, two bytes
        /// per char. Under 255 chars the prefix is one byte. From 255 to 65533 it is 0xFF plus two
        /// little-endian bytes; for example, 300 chars gives FF 2C 01. Longer strings use FF FF FF
        /// plus four bytes, since FE FF and FF FF after 0xFF are markers to the reader.
        /// </summary>
        private void SaveString(BinaryWriter bw, string strSaved)
        {
            // Text is UTF-16 little-endian, matching readers built with Encoding.Unicode, which
            // take the prefix as a count of chars.
            byte[] btText = System.Text.Encoding.Unicode.GetBytes(strSaved);
            // The length is counted in UTF-16 chars, not bytes: a 3-char string writes prefix 03
            // followed by 6 text bytes.
            byte[] btLength = System.BitConverter.GetBytes(strSaved.Length);
            if (strSaved.Length < 255)
            {
                bw.Write((byte)strSaved.Length);
            }
            else if (strSaved.Length >= 255 && strSaved.Length < 65534)
            {
                bw.Write((byte)0xFF);
                bw.Write(btLength[0]);
                bw.Write(btLength[1]);
            }
            else
            {
                bw.Write((byte)0xFF);
                bw.Write((byte)0xFF);
                bw.Write((byte)0xFF);
                bw.Write(btLength);
            }
            bw.Write(btText);
            bw.Flush();
        }

        //读取字符串
        private string ReadCString(BinaryReader br)
        {
            // Each char is two bytes, so a prefix larger than half the remaining bytes cannot be
            // real: with 10 bytes left, at most 5 chars pass.
            int length = GetCStringLength(br);
            if (length < 0 || length > (br.BaseStream.Length - br.BaseStream.Position) / 2)
            {
                throw new InvalidDataException("String length exceeds the slide file.");
            }
            // ReadChars decodes with the reader's encoding, which is why every BinaryReader here
            // is built with Encoding.Unicode.
            return new string(br.ReadChars(length));
        }

        private void CheckDataRange(long lStart, int iLength)
        {
            // Compared as lStart > Length - iLength rather than lStart + iLength > Length, so a
            // huge start cannot overflow the sum. For example, Length 1000 with start 900 and
            // length 200 throws, since 900 > 800.
            if (lStart < 0 || iLength < 0 || lStart > fsSlice.Length - iLength)
            {
                throw new InvalidDataException("Data section lies outside the slide file.");
            }
        }

        private int GetCStringLength(BinaryReader br)
        {
            // Reads the char-count prefix that SaveString writes; a first byte below 255 is the
            // whole count.
            byte oneChar = br.ReadByte();
            if (oneChar < 255)
            {
                return oneChar;
            }
            else
            {
                byte[] temp = br.ReadBytes(2);

                // FE FF after 0xFF carries no length, so the reader skips it and reads a fresh
                // prefix.
                if ((temp[0] == 0xFE) && (temp[1] == 0xFF))
                {
                    return GetCStringLength(br);
                }
                else if (temp[0] == 0xFF && temp[1] == 0xFF)
                {
                    // Four-byte form. Values above int.MaxValue turn negative in the cast, and
                    // ReadCString rejects them.
                    return (int)BitConverter.ToUInt32(br.ReadBytes(4), 0);
                }
                else
                {
                    // Two-byte little-endian form: FF 00 01 gives 256.
                    return BitConverter.ToUInt16(temp, 0);
                }
            }
        }

        private string DecryptString(string strCipherText)
        {
            string strSalt = "YOUR_AES_KEY_16B";
            string strVectoriInitial = "YOUR_AES_IV_16BY";
            // The key and IV are the ASCII bytes of these strings, the same pair EncryptString
            // uses, so only text encrypted there decrypts here. Cipher mode and padding are the
            // shared aes instance's defaults.
            byte[] bytes = Encoding.ASCII.GetBytes(strSalt);
            byte[] IVBytes = Encoding.ASCII.GetBytes(strVectoriInitial);
            var crypttransform1 = aes.CreateDecryptor(bytes, IVBytes);
            // The input is Base64: bad Base64 throws FormatException, and corrupt ciphertext can
            // fail the padding check with a CryptographicException.
            var cs = new CryptoStream(new MemoryStream(Convert.FromBase64String(strCipherText)), crypttransform1, CryptoStreamMode.Read);
            // StreamReader decodes as UTF-8 by default, matching the StreamWriter in
            // EncryptString.
            return new StreamReader(cs).ReadToEnd();
        }

        private string EncryptString(string strPlainText)
        {
            string strSalt = "YOUR_AES_KEY_16B";
            string strVectorInitial = "YOUR_AES_IV_16BY";
            byte[] bytes = Encoding.ASCII.GetBytes(strSalt);
            byte[] IVBytes = Encoding.ASCII.GetBytes(strVectorInitial);
            MemoryStream ms = new MemoryStream();
            var cs = new CryptoStream(ms, aes.CreateEncryptor(bytes, IVBytes), CryptoStreamMode.Write);
            StreamWriter sw = new StreamWriter(cs);
            sw.Write(strPlainText);
            sw.Flush();
            // FlushFinalBlock writes the padded last block; with the default PKCS7 padding, "1234"
            // becomes one 16-byte block, which is 24 Base64 chars.
            cs.FlushFinalBlock();
            sw.Flush();
            // GetBuffer can be longer than the data written, so only ms.Length bytes are encoded.
            return Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);
        }

    }
}
