// Replacement for OpenCvSharp.Extensions' BitmapConverter.ToMat (the OpenCvSharp4.Extensions package is
// not served here), written on the served OpenCvSharp4: a System.Drawing bitmap becomes a BGR Mat, with a fourth
// (alpha) channel when the bitmap has 32 bits a pixel.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Mat ToMat(Bitmap bmpSource)
        {
            int iChannels = Image.GetPixelFormatSize(bmpSource.PixelFormat) == 32 ? 4 : 3;
            Mat matResult = new Mat(bmpSource.Height, bmpSource.Width, iChannels == 4 ? MatType.CV_8UC4 : MatType.CV_8UC3);
            Rectangle rectAll = new Rectangle(0, 0, bmpSource.Width, bmpSource.Height);
            // GDI+ pixels are stored B, G, R (and A), the channel order of OpenCV.
            BitmapData bdSource = bmpSource.LockBits(rectAll, ImageLockMode.ReadOnly, iChannels == 4 ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
            try
            {
                byte[] btRow = new byte[bmpSource.Width * iChannels];
                for (int iRow = 0; iRow < bmpSource.Height; iRow++)
                {
                    Marshal.Copy(bdSource.Scan0 + iRow * bdSource.Stride, btRow, 0, btRow.Length);
                    Marshal.Copy(btRow, 0, matResult.Ptr(iRow), btRow.Length);
                }
            }
            finally
            {
                bmpSource.UnlockBits(bdSource);
            }
            return matResult;
        }

        public static void ToMat(Bitmap bmpSource, Mat matDestination)
        {
            using (Mat matResult = ToMat(bmpSource))
            {
                matResult.CopyTo(matDestination);
            }
        }
    }
}
