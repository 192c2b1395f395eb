using App.Validation;

namespace Lab.Desktop.Application.Diagnostics;

// The limits a feedback screenshot PNG must meet: a byte cap and a pixel cap.
public static class FeedbackCaptureLimits
{
    public const int MaxBytes = 4 * 1024 * 1024;
    public const long MaxPixels = 40000000L;

    public static bool Fits(byte[] png)
    {
        // The product is taken in long so that large sizes cannot overflow int, e.g. 50000 by
        // 50000 gives 2.5 billion.
        return png.Length <= MaxBytes && PngCodec.TryReadHeader(png, out var width, out var height) && !((long)width * height > MaxPixels);
    }
}
