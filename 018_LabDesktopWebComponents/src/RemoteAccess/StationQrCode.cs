/*
 * Turns a URL into PNG bytes of a QR code, keeping the last URL and its bytes so repeated calls
 * with the same text skip re-encoding; a null or empty URL clears them, and a failed encoding is
 * logged and gives null.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using QRCoder;

namespace Lab.Desktop.Web.Components.RemoteAccess;

public sealed class StationQrCode
{
    private const QRCodeGenerator.ECCLevel Correction = QRCodeGenerator.ECCLevel.M;
    /// <summary>
    /// Each QR module is drawn as a 6-by-6 pixel square.
    /// </summary>
    private const int PixelsPerModule = 6;
    private string? _url;
    private byte[]? _png;

    public byte[]? For(string? url)
    {
        if (string.IsNullOrEmpty(url)) { _url = null; _png = null; return null; }
        // A failed encoding also stores null here, so the same URL keeps returning null without
        // retrying.
        if (string.Equals(_url, url, StringComparison.Ordinal)) return _png;

        _url = url;
        _png = Encode(url);
        return _png;
    }

    public static byte[]? Encode(string url)
    {
        // For filters null and empty first, so only direct callers reach this throw.
        ArgumentException.ThrowIfNullOrEmpty(url);
        try
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(url, Correction);
            return new PngByteQRCode(data).GetGraphic(PixelsPerModule);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.Web).Warning(ex, "Encoding the remote access QR code failed for {Url}.", url);
            return null;
        }
    }
}
