/*
 * Contracts for editing a display's digits, size mode and font size as text, a preview kind for
 * address readings, and a navigator that names and opens dashboards by Guid.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

public enum DisplaySizeMode
{
    Fit = 0,
    Fixed = 1,
}

public interface IDisplaySizeEditing
{
    string DigitsText { get; set; }

    int Digits { get; }

    DisplaySizeMode SizeMode { get; set; }

    bool UsesStatedSize { get; }

    string FontSizeText { get; set; }
}

/// <summary>
/// None is zero, so a default reading shows no preview.
/// </summary>
public enum AddressReadingPreview
{
    None = 0,
    Swatch = 1,
    Glyph = 2,
    Artwork = 3,
    Thumbnail = 4,
}

public interface IDashboardNavigator
{
    string NameOf(Guid dashboardId);

    bool Open(Guid dashboardId);
}
