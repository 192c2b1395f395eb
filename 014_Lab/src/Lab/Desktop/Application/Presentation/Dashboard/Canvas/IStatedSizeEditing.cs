namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>
/// Shares three members with IDisplaySizeEditing but lacks the digits pair and adds SizeNotice.
/// </summary>
public interface IStatedSizeEditing
{
    DisplaySizeMode SizeMode { get; set; }

    bool UsesStatedSize { get; }

    string FontSizeText { get; set; }

    string SizeNotice { get; }
}
