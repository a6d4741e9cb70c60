// Replacement for fo-dicom (namespaces Dicom, Dicom.IO.Buffer and Dicom.Imaging), which is not served
// here: only the members EvriZo calls. DicomFile.Save writes a real DICOM Part 10 file: the 128-byte
// preamble, "DICM", the file meta group, then the dataset, all in explicit VR little endian, with the
// pixel data fragments encapsulated (an empty offset table item, one item per fragment, a delimiter).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Dicom.IO.Buffer;

namespace Dicom
{
    /// <summary>
    /// Each tag here carries one fixed VR, which alone decides how its value is encoded; in
    /// fo-dicom the VR comes from the data dictionary or the element type instead.
    /// </summary>
    public class DicomTag
    {
        public readonly ushort Group;
        public readonly ushort Element;
        public readonly string VR;

        public DicomTag(ushort group, ushort element, string vr)
        {
            Group = group;
            Element = element;
            VR = vr;
        }

        internal uint Key
        {
            get { return ((uint)Group << 16) | Element; }
        }

        public static readonly DicomTag FileMetaInformationGroupLength = new DicomTag(0x0002, 0x0000, "UL");
        public static readonly DicomTag FileMetaInformationVersion = new DicomTag(0x0002, 0x0001, "OB");
        public static readonly DicomTag MediaStorageSOPClassUID = new DicomTag(0x0002, 0x0002, "UI");
        public static readonly DicomTag MediaStorageSOPInstanceUID = new DicomTag(0x0002, 0x0003, "UI");
        public static readonly DicomTag TransferSyntaxUID = new DicomTag(0x0002, 0x0010, "UI");
        public static readonly DicomTag ImplementationClassUID = new DicomTag(0x0002, 0x0012, "UI");
        public static readonly DicomTag SOPClassUID = new DicomTag(0x0008, 0x0016, "UI");
        public static readonly DicomTag SOPInstanceUID = new DicomTag(0x0008, 0x0018, "UI");
        public static readonly DicomTag Modality = new DicomTag(0x0008, 0x0060, "CS");
        public static readonly DicomTag StudyInstanceUID = new DicomTag(0x0020, 0x000D, "UI");
        public static readonly DicomTag SeriesInstanceUID = new DicomTag(0x0020, 0x000E, "UI");
        public static readonly DicomTag SeriesNumber = new DicomTag(0x0020, 0x0011, "IS");
        public static readonly DicomTag InstanceNumber = new DicomTag(0x0020, 0x0013, "IS");
        public static readonly DicomTag DimensionOrganizationType = new DicomTag(0x0020, 0x9311, "CS");
        public static readonly DicomTag SamplesPerPixel = new DicomTag(0x0028, 0x0002, "US");
        public static readonly DicomTag PhotometricInterpretation = new DicomTag(0x0028, 0x0004, "CS");
        public static readonly DicomTag PlanarConfiguration = new DicomTag(0x0028, 0x0006, "US");
        public static readonly DicomTag NumberOfFrames = new DicomTag(0x0028, 0x0008, "IS");
        public static readonly DicomTag Rows = new DicomTag(0x0028, 0x0010, "US");
        public static readonly DicomTag Columns = new DicomTag(0x0028, 0x0011, "US");
        public static readonly DicomTag PixelSpacing = new DicomTag(0x0028, 0x0030, "DS");
        public static readonly DicomTag BitsAllocated = new DicomTag(0x0028, 0x0100, "US");
        public static readonly DicomTag BitsStored = new DicomTag(0x0028, 0x0101, "US");
        public static readonly DicomTag HighBit = new DicomTag(0x0028, 0x0102, "US");
        public static readonly DicomTag PixelRepresentation = new DicomTag(0x0028, 0x0103, "US");
        public static readonly DicomTag TotalPixelMatrixColumns = new DicomTag(0x0048, 0x0006, "UL");
        public static readonly DicomTag TotalPixelMatrixRows = new DicomTag(0x0048, 0x0007, "UL");
        public static readonly DicomTag PixelData = new DicomTag(0x7FE0, 0x0010, "OB");
    }

    public class DicomUID
    {
        public readonly string UID;

        public DicomUID(string uid)
        {
            UID = uid;
        }

        /// <summary>
        /// A UUID-derived UID: "2.25." followed by the 128-bit value of a new GUID in decimal.
        /// </summary>
        public static DicomUID Generate()
        {
            byte[] btGuid = Guid.NewGuid().ToByteArray();
            return new DicomUID("2.25." + new BigInteger(btGuid.Concat(new byte[] { 0 }).ToArray()).ToString(CultureInfo.InvariantCulture));
        }

        public static readonly DicomUID JPEGProcess1 = new DicomUID("1.2.840.10008.1.2.4.50");
        public static readonly DicomUID VLWholeSlideMicroscopyImageStorage = new DicomUID("1.2.840.10008.5.1.4.1.1.77.1.6");
    }

    public abstract class DicomItem
    {
        public readonly DicomTag Tag;

        protected DicomItem(DicomTag tag)
        {
            Tag = tag;
        }

        internal abstract void Write(BinaryWriter bw);

        protected void WriteHeader(BinaryWriter bw, uint uLength)
        {
            bw.Write(Tag.Group);
            bw.Write(Tag.Element);
            bw.Write(Encoding.ASCII.GetBytes(Tag.VR));
            // OB and the other long forms keep two reserved bytes and a 32-bit length.
            if (Tag.VR == "OB" || Tag.VR == "OW" || Tag.VR == "SQ" || Tag.VR == "UN" || Tag.VR == "UT")
            {
                bw.Write((ushort)0);
                bw.Write(uLength);
            }
            else
            {
                bw.Write((ushort)uLength);
            }
        }
    }

    internal class DicomElement : DicomItem
    {
        internal readonly byte[] btValue;

        public DicomElement(DicomTag tag, byte[] btValue) : base(tag)
        {
            this.btValue = btValue;
        }

        public static DicomElement Create<T>(DicomTag tag, T[] values)
        {
            string[] strValues = values.Select(value => value is DicomUID ? (value as DicomUID).UID : Convert.ToString(value, CultureInfo.InvariantCulture)).ToArray();
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            if (tag.VR == "US" || tag.VR == "UL")
            {
                foreach (string strValue in strValues)
                {
                    if (tag.VR == "US") bw.Write(ushort.Parse(strValue, CultureInfo.InvariantCulture));
                    else bw.Write(uint.Parse(strValue, CultureInfo.InvariantCulture));
                }
            }
            else if (tag.VR == "OB")
            {
                bw.Write(strValues.Select(strValue => byte.Parse(strValue, CultureInfo.InvariantCulture)).ToArray());
            }
            else
            {
                bw.Write(Encoding.ASCII.GetBytes(string.Join("\\", strValues)));
            }
            // Values have even length: UIDs are padded with a zero byte, text with a space.
            if (ms.Length % 2 == 1)
            {
                bw.Write(tag.VR == "UI" || tag.VR == "OB" ? (byte)0 : (byte)' ');
            }
            return new DicomElement(tag, ms.ToArray());
        }

        internal override void Write(BinaryWriter bw)
        {
            WriteHeader(bw, (uint)btValue.Length);
            bw.Write(btValue);
        }
    }

    public class DicomFragmentSequence : DicomItem
    {
        public readonly List<IByteBuffer> Fragments = new List<IByteBuffer>();

        public DicomFragmentSequence(DicomTag tag) : base(tag)
        {
        }

        internal override void Write(BinaryWriter bw)
        {
            WriteHeader(bw, 0xFFFFFFFF);
            WriteItem(bw, 0xE000, new byte[0]);
            foreach (IByteBuffer bbFragment in Fragments)
            {
                byte[] btData = bbFragment.Data;
                WriteItem(bw, 0xE000, btData.Length % 2 == 0 ? btData : btData.Concat(new byte[] { 0 }).ToArray());
            }
            WriteItem(bw, 0xE0DD, new byte[0]);
        }

        private static void WriteItem(BinaryWriter bw, ushort uElement, byte[] btData)
        {
            bw.Write((ushort)0xFFFE);
            bw.Write(uElement);
            bw.Write((uint)btData.Length);
            bw.Write(btData);
        }
    }

    public class DicomOtherByteFragment : DicomFragmentSequence
    {
        public DicomOtherByteFragment(DicomTag tag) : base(tag)
        {
        }
    }

    public class DicomDataset : IEnumerable<DicomItem>
    {
        private readonly SortedDictionary<uint, DicomItem> dicItems = new SortedDictionary<uint, DicomItem>();

        public DicomDataset Add<T>(DicomTag tag, params T[] values)
        {
            return Add(DicomElement.Create(tag, values));
        }

        public DicomDataset Add(DicomItem item)
        {
            dicItems[item.Tag.Key] = item;
            return this;
        }

        public DicomDataset Add(IEnumerable<DicomItem> items)
        {
            foreach (DicomItem item in items.ToList())
            {
                Add(item);
            }
            return this;
        }

        internal bool Contains(DicomTag tag)
        {
            return dicItems.ContainsKey(tag.Key);
        }

        internal byte[] ToBytes()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);
            foreach (DicomItem item in dicItems.Values)
            {
                item.Write(bw);
            }
            return ms.ToArray();
        }

        internal void CopyValue(DicomTag tagFrom, DicomDataset dsTo, DicomTag tagTo)
        {
            if (!dsTo.Contains(tagTo) && Contains(tagFrom))
            {
                dsTo.Add(new DicomElement(tagTo, ((DicomElement)dicItems[tagFrom.Key]).btValue));
            }
        }

        public IEnumerator<DicomItem> GetEnumerator()
        {
            return dicItems.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class DicomFile
    {
        public DicomDataset FileMetaInfo = new DicomDataset();
        public DicomDataset Dataset = new DicomDataset();

        public void Save(string fileName)
        {
            // The SOP class and instance are named both in the meta group and in the dataset.
            Dataset.CopyValue(DicomTag.SOPClassUID, FileMetaInfo, DicomTag.MediaStorageSOPClassUID);
            FileMetaInfo.CopyValue(DicomTag.MediaStorageSOPInstanceUID, Dataset, DicomTag.SOPInstanceUID);
            Dataset.CopyValue(DicomTag.SOPInstanceUID, FileMetaInfo, DicomTag.MediaStorageSOPInstanceUID);
            FileMetaInfo.Add<byte>(DicomTag.FileMetaInformationVersion, 0, 1);
            if (!FileMetaInfo.Contains(DicomTag.ImplementationClassUID))
            {
                // The stub makes a new random UID on each save, whereas fo-dicom fills this
                // element with its own fixed implementation class UID.
                FileMetaInfo.Add(DicomTag.ImplementationClassUID, DicomUID.Generate());
            }
            if (!FileMetaInfo.Contains(DicomTag.TransferSyntaxUID))
            {
                FileMetaInfo.Add(DicomTag.TransferSyntaxUID, new DicomUID("1.2.840.10008.1.2.1"));
            }
            byte[] btMeta = FileMetaInfo.ToBytes();
            FileMetaInfo.Add<uint>(DicomTag.FileMetaInformationGroupLength, (uint)btMeta.Length);

            using (BinaryWriter bw = new BinaryWriter(File.Create(fileName)))
            {
                bw.Write(new byte[128]);
                bw.Write(Encoding.ASCII.GetBytes("DICM"));
                bw.Write(FileMetaInfo.ToBytes());
                // The dataset is always written in explicit VR little endian, whatever transfer
                // syntax the meta group names; fo-dicom encodes it in the named syntax.
                bw.Write(Dataset.ToBytes());
            }
        }
    }
}

namespace Dicom.IO.Buffer
{
    public interface IByteBuffer
    {
        byte[] Data { get; }
    }

    public class MemoryByteBuffer : IByteBuffer
    {
        public MemoryByteBuffer(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }
}

namespace Dicom.Imaging
{
    public class PhotometricInterpretation
    {
        public readonly string Value;

        private PhotometricInterpretation(string value)
        {
            Value = value;
        }

        public static readonly PhotometricInterpretation YbrFull422 = new PhotometricInterpretation("YBR_FULL_422");
    }
}
