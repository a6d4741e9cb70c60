// Replacement for OpenCvSharp.Extensions' BitmapConverter.ToMat (the OpenCvSharp4.Extensions package is
// not served here), written on the served OpenCvSharp4: a System.Drawing bitmap becomes a 3-channel BGR Mat.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Mat ToMat(Bitmap bmpSource)
        {
            Mat matResult = new Mat(bmpSource.Height, bmpSource.Width, MatType.CV_8UC3);
            Rectangle rectAll = new Rectangle(0, 0, bmpSource.Width, bmpSource.Height);
            // 24bpp GDI+ pixels are stored B, G, R, the channel order of OpenCV.
            BitmapData bdSource = bmpSource.LockBits(rectAll, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                byte[] btRow = new byte[bmpSource.Width * 3];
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
