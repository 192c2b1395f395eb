/*
 * Shrinks a PNG screenshot until it meets the feedback byte and pixel caps. A PNG whose header
 * already fits both caps is returned unchanged. Otherwise it is decoded to three bytes per pixel,
 * halved by 2x2 averaging and re-encoded once the pixel cap is met. Null means an unreadable PNG,
 * or no fit before the width would drop below SmallestWidth.
 */
using System;
using App.Validation;

namespace Lab.Desktop.Application.Diagnostics;

// Fits a PNG within the feedback limits, halving its resolution until it fits.
public static class FeedbackCaptureFit
{
    public const int SmallestWidth = 320;

    public static FeedbackCapture Fit(byte[] png)
    {
        return FitWithinLimits(png, FeedbackCaptureLimits.MaxBytes, FeedbackCaptureLimits.MaxPixels);
    }

    internal static FeedbackCapture FitWithinLimits(byte[] png, int maxBytes, long maxPixels)
    {
        if (!PngCodec.TryReadHeader(png, out var width, out var height))
        {
            return null;
        }

        if (png.Length <= maxBytes && (long)width * height <= maxPixels)
        {
            return new FeedbackCapture(png, width, height, Reduced: false);
        }

        if (!PngCodec.TryDecode(png, out width, out height, out var pixels))
        {
            return null;
        }

        // Stops before a halving would take the width under 320: a 1000-wide image can become 500
        // wide but never 250.
        while (width / 2 >= SmallestWidth && height / 2 >= 1)
        {
            pixels = Downscale(width, height, pixels, out width, out height);
            if ((long)width * height <= maxPixels)
            {
                var encoded = PngCodec.Encode(width, height, pixels);
                // The encoded size is only known after encoding, so an oversized result leads to
                // another halving.
                if (encoded.Length <= maxBytes)
                {
                    return new FeedbackCapture(encoded, width, height, Reduced: true);
                }
            }
        }

        return null;
    }

    private static byte[] Downscale(int sourceWidth, int sourceHeight, byte[] pixels, out int width, out int height)
    {
        width = Math.Max(1, sourceWidth / 2);
        height = Math.Max(1, sourceHeight / 2);
        var result = new byte[(long)width * height * 3L];
        var rowBytes = sourceWidth * 3;
        var index = 0;
        for (var y = 0; y < height; y++)
        {
            var top = 2 * y * rowBytes;
            // Halving floors odd sizes, dropping the last row and column; the clamp only matters
            // when a dimension is 1.
            var bottom = Math.Min(2 * y + 1, sourceHeight - 1) * rowBytes;
            for (var x = 0; x < width; x++)
            {
                var left = 2 * x * 3;
                var right = Math.Min(2 * x + 1, sourceWidth - 1) * 3;
                for (var channel = 0; channel < 3; channel++)
                {
                    var sum = pixels[top + left + channel] + pixels[top + right + channel] + pixels[bottom + left + channel] + pixels[bottom + right + channel];
                    // Adding 2 rounds the mean to the nearest value: 10+11+11+11=43 gives 45/4=11.
                    result[index] = (byte)((sum + 2) / 4);
                    index++;
                }
            }
        }

        return result;
    }
}
