using System;
using System.IO;
using QuavaRio;

namespace QuavaRioExample
{
    /// <summary>
    /// Opens the .zyp named on the command line, prints its slide info, ROI and marks, and writes
    /// its preview thumbnail beside it as name.preview.jpg.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono QuavaRioExample.exe slide.zyp");
                return 1;
            }
            DorlaZa dzSlide = new DorlaZa();
            dzSlide.OpenSlice(args[0]);
            Console.WriteLine("Slide info: " + dzSlide.GetSliceInfo());
            Console.WriteLine("ROI: " + dzSlide.GetThumbnailROI());
            foreach (MarkInfo markInfo in dzSlide.GetMark())
            {
                Console.WriteLine("Mark " + markInfo.strId + ": " + markInfo.strName + " (" + markInfo.strShape + ")");
            }
            string strPreviewPath = Path.ChangeExtension(args[0], ".preview.jpg");
            File.WriteAllBytes(strPreviewPath, dzSlide.GetThumbnail().ToArray());
            Console.WriteLine("Preview written to " + strPreviewPath);
            dzSlide.CloseSlice();
            return 0;
        }
    }
}
