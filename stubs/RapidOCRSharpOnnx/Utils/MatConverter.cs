// Stand-in for the RapidOCRSharpOnnx package, which NuGet does not serve here: turns the OpenCV
// image the app passes into the SkiaSharp bitmap that RapidOcrNet reads.
using OpenCvSharp;
using SkiaSharp;

namespace RapidOCRSharpOnnx.Utils;

public static class MatConverter
{
    /// <summary>
    /// Copies an 8-bit grey, BGR or BGRA image into a new opaque BGRA bitmap; alpha is not kept,
    /// since the OCR reads colour only. The caller owns the returned bitmap.
    /// </summary>
    public static SKBitmap ToSKBitmap(Mat image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image.Empty())
        {
            throw new ArgumentException("The image is empty.", nameof(image));
        }

        if (image.Depth() != MatType.CV_8U)
        {
            throw new NotSupportedException($"Only 8-bit images are supported, not depth {image.Depth()}.");
        }

        ColorConversionCodes? conversion = image.Channels() switch
        {
            1 => ColorConversionCodes.GRAY2BGRA,
            3 => ColorConversionCodes.BGR2BGRA,
            4 => null,
            var channels => throw new NotSupportedException($"Images with {channels} channels are not supported."),
        };

        var bitmap = new SKBitmap(new SKImageInfo(image.Width, image.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        try
        {
            // The Mat wraps the bitmap's own pixels, so OpenCV writes straight into them, one row
            // of RowBytes at a time.
            using var target = Mat.FromPixelData(image.Height, image.Width, MatType.CV_8UC4, bitmap.GetPixels(), bitmap.RowBytes);
            if (conversion is { } code)
            {
                Cv2.CvtColor(image, target, code);
            }
            else
            {
                image.CopyTo(target);
            }

            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }
}
