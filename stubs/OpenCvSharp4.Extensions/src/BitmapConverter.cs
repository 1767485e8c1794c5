// Stand-in for the OpenCvSharp4.Extensions package (not served): BitmapConverter.ToMat and Mat.ToBitmap,
// copying the pixels row by row between a System.Drawing.Bitmap and an 8-bit OpenCvSharp Mat
// (BGR for 24-bit bitmaps, BGRA for bitmaps with alpha, one channel for 8-bit grey).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        /// <summary>A new Mat with the bitmap's pixels: CV_8UC4 when the bitmap has alpha, else CV_8UC3.</summary>
        public static Mat ToMat(Bitmap src)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            bool alpha = Image.IsAlphaPixelFormat(src.PixelFormat);
            var mat = new Mat(src.Height, src.Width, alpha ? MatType.CV_8UC4 : MatType.CV_8UC3);
            // GDI+ converts any pixel format to the one asked for while locking.
            var data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly,
                alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
            try
            {
                CopyRows(data.Scan0, data.Stride, mat.Data, (int)mat.Step(), src.Width * (alpha ? 4 : 3), src.Height);
            }
            finally
            {
                src.UnlockBits(data);
            }
            return mat;
        }

        /// <summary>A new Bitmap with the Mat's pixels; the Mat must be 8-bit with 1, 3 or 4 channels.</summary>
        public static Bitmap ToBitmap(this Mat src)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            int channels = src.Channels();
            if (src.Depth() != MatType.CV_8U || channels is not (1 or 3 or 4))
                throw new ArgumentException($"Only 8-bit Mats with 1, 3 or 4 channels convert to a Bitmap, not {src.Type()}.", nameof(src));
            var format = channels switch { 1 => PixelFormat.Format8bppIndexed, 3 => PixelFormat.Format24bppRgb, _ => PixelFormat.Format32bppArgb };
            var bitmap = new Bitmap(src.Cols, src.Rows, format);
            if (channels == 1)
            {
                var palette = bitmap.Palette;
                for (int i = 0; i < 256; i++) palette.Entries[i] = Color.FromArgb(i, i, i);
                bitmap.Palette = palette;
            }
            var data = bitmap.LockBits(new Rectangle(0, 0, src.Cols, src.Rows), ImageLockMode.WriteOnly, format);
            try
            {
                CopyRows(src.Data, (int)src.Step(), data.Scan0, data.Stride, src.Cols * channels, src.Rows);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        private static void CopyRows(IntPtr from, int fromStride, IntPtr to, int toStride, int rowBytes, int rows)
        {
            var row = new byte[rowBytes];
            for (int y = 0; y < rows; y++)
            {
                Marshal.Copy(from + y * fromStride, row, 0, rowBytes);
                Marshal.Copy(row, 0, to + y * toStride, rowBytes);
            }
        }
    }
}
