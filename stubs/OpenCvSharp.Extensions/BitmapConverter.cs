// Stand-in for the OpenCvSharp4.Extensions package, which NuGet does not serve here: copies a
// System.Drawing bitmap into an OpenCV image. Only ToMat, the one member the app calls, exists.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Versioning;

namespace OpenCvSharp.Extensions;

[SupportedOSPlatform("windows")]
public static class BitmapConverter
{
    /// <summary>
    /// Copies the pixels into a new Mat the caller owns: 32 bpp bitmaps become CV_8UC4 (BGRA, as
    /// GDI+ lays them out; alpha is whatever the bitmap holds), 24 bpp ones CV_8UC3 (BGR). Other
    /// formats are first drawn into a 32 bpp ARGB copy.
    /// </summary>
    public static Mat ToMat(this Bitmap src)
    {
        ArgumentNullException.ThrowIfNull(src);

        var channels = src.PixelFormat switch
        {
            PixelFormat.Format32bppArgb or PixelFormat.Format32bppRgb or PixelFormat.Format32bppPArgb => 4,
            PixelFormat.Format24bppRgb => 3,
            _ => 0,
        };

        if (channels == 0)
        {
            using var argb = src.Clone(new Rectangle(0, 0, src.Width, src.Height), PixelFormat.Format32bppArgb);
            return ToMat(argb);
        }

        var mat = new Mat(src.Height, src.Width, channels == 4 ? MatType.CV_8UC4 : MatType.CV_8UC3);
        var data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, src.PixelFormat);
        try
        {
            // Rows are copied one by one: the bitmap's Stride is padded to 4 bytes (and is
            // negative for bottom-up bitmaps), while each Mat row has its own step.
            var rowBytes = src.Width * channels;
            for (var y = 0; y < src.Height; y++)
            {
                unsafe
                {
                    var from = (byte*)data.Scan0 + ((long)y * data.Stride);
                    Buffer.MemoryCopy(from, (void*)mat.Ptr(y), mat.Step(), rowBytes);
                }
            }
        }
        catch
        {
            mat.Dispose();
            throw;
        }
        finally
        {
            src.UnlockBits(data);
        }

        return mat;
    }
}
