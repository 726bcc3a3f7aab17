// Small working replacement for OpenCvSharp4.Extensions, which is not served here.
// It holds ToBitmap alone, for the 8-bit, 3-channel BGR frames that VideoCapture.Read gives.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Bitmap ToBitmap(Mat src)
        {
            if (MatType.CV_8UC3 != src.Type())
            {
                throw new NotSupportedException("Only 8-bit, 3-channel frames are converted: " + src.Type());
            }
            // Format24bppRgb keeps its bytes in B, G, R order, as the frame does.
            var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
            var row = new byte[src.Width * 3];
            for (int y = 0; y < bmp.Height; y++)
            {
                Marshal.Copy(src.Ptr(y), row, 0, row.Length);
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            bmp.UnlockBits(data);
            return bmp;
        }
    }
}
