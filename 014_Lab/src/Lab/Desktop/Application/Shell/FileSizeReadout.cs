using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Settings.Abstractions;

namespace Lab.Desktop.Application.Shell;

/// <summary>Binary size words for file manifests, with the same numeral formatting as dashboard readouts.</summary>
public static class FileSizeReadout
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB"];
    private const double Step = 1024;
    // Binary boundaries need one decimal to avoid reporting 1023.95 KB as 1024.0 KB.
    private const int MostPlaces = 1;

    /// <summary>Scales <paramref name="bytes"/> by 1024 up to gigabytes and appends the unit.</summary>
    public static string Of(long bytes, ILocalizationService localization)
    {
        double magnitude = bytes;
        int unit = 0;
        // The test uses the value as it will print, so 1,048,524 bytes (1023.95 KB, shown as
        // 1024.0) steps up to 1.0 MB instead.
        while (unit < Units.Length - 1 && Math.Abs(Math.Round(magnitude, MostPlaces, MidpointRounding.AwayFromZero)) >= Step)
        {
            magnitude /= Step;
            unit++;
        }
        return ScalarReadout.Number(magnitude, ReadoutPlaces.Of(magnitude, MostPlaces), localization) + " " + Units[unit];
    }
}
