using System;

namespace Lab.Desktop.Application.Diagnostics;

// A feedback screenshot PNG with its dimensions and whether it was scaled down.
public sealed record FeedbackCapture(byte[] Png, int Width, int Height, bool Reduced)
{
    private string dataUrl;

    /// <summary>
    /// Encoded once on first use and cached, since the record's bytes feed every later read.
    /// </summary>
    public string DataUrl => dataUrl ??= "data:image/png;base64," + Convert.ToBase64String(Png);
}
