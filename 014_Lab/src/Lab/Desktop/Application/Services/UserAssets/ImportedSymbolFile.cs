using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Services.UserAssets;

/// <summary>
/// Потолок размера <b>файла значков</b>, собранный в том же месте, где живут лимиты картинки.
/// </summary>
public static class ImportedSymbolFile
{
    /// <summary>Потолок размера файла, байты.</summary>
    public const long MaxBytes = 1_048_576L;

    /// <summary>Текст отказа для файла выше потолка, формы, общей с остальными пределами.</summary>
    public static string SizeRefusal(long maxBytes, IStringLocalizer text)
        => text["Assets_SymbolTooLarge", maxBytes / MaxBytes];
}
