using Lab.Desktop.Domain.Features.LocalUsers;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>
///     Reads what an operator typed into a PIN field. The field is masked and accepts any keyboard,
///     so a space, a dash or a letter can land in it; the client takes the digits only, and the form
///     arms only on a complete PIN.
/// </summary>
public static class LocalPinEntry
{
    /// <summary>The typed text with every non-digit dropped — the only thing the client sends.</summary>
    public static string Digits(string? typed) => new((typed ?? string.Empty).Where(char.IsAsciiDigit).ToArray());

    /// <summary>True when what was typed is a complete PIN the station will accept.</summary>
    public static bool IsComplete(string? typed) => LocalPinRules.IsWellFormed(Digits(typed));

    /// <summary>Why a typed PIN was refused on shape — 4 to 6 digits.</summary>
    public static string ShapeRefusal(IStringLocalizer text) => text["Pin_Shape", 4, 6];
}
