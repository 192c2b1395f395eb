using Lab.Desktop.Application.Services.UserAssets;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components;

/// <summary>
/// A file picked in the browser, brought onto the station. Browser file streams are single-pass
/// and capped, while the importers want a real file path or the whole text.
/// </summary>
public static class BrowserFileStaging
{
    /// <summary>
    /// Copies a picked picture into <paramref name="directory"/> (created when missing) under an
    /// opaque name with its own extension, and returns the staged path.
    /// </summary>
    /// <exception cref="ArgumentException">The extension is not an accepted picture type, or the file is larger than <paramref name="maxBytes"/>; the message is the refusal to show.</exception>
    public static async Task<string> StageImageAsync(IBrowserFile file, string directory, long maxBytes, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(file);
        // The name check comes first, so a refused type never costs an upload.
        var stagedName = ImportedImageFile.StagedName(file.Name, text);
        if (file.Size > maxBytes)
        {
            throw new ArgumentException(ImportedImageFile.SizeRefusal(maxBytes, text));
        }

        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, stagedName);
        await using (var source = file.OpenReadStream(maxBytes))
        await using (var target = File.Create(path))
        {
            await source.CopyToAsync(target);
        }

        return path;
    }

    /// <summary>The picked file's whole text (UTF-8), read with the stream capped at <paramref name="maxBytes"/>.</summary>
    /// <exception cref="ArgumentException">The file is larger than <paramref name="maxBytes"/>.</exception>
    public static async Task<string> ReadSymbolTextAsync(IBrowserFile file, long maxBytes, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (file.Size > maxBytes)
        {
            throw new ArgumentException(ImportedSymbolFile.SizeRefusal(maxBytes, text));
        }

        await using var source = file.OpenReadStream(maxBytes);
        using var reader = new StreamReader(source, System.Text.Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }
}
