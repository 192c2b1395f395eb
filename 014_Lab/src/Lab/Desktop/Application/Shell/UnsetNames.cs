using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// The UI's names for the two options that are not an authored value: "(none)"
/// is a variable a node does not use, "(unset)" is a placeholder. The label
/// carries the literal parentheses; a host with a vocabulary supplies its own
/// label, otherwise the English default is used.
/// </summary>
public static class UnsetNames
{
    /// <summary>
    /// The English fallback applies only when no vocabulary is given; a supplied localizer's result
    /// is used as returned, even when the key is missing.
    /// </summary>
    public static string None(IStringLocalizer? vocabulary) => vocabulary?["Option_None"].Value ?? "(none)";
    public static string Unset(IStringLocalizer? vocabulary) => vocabulary?["Option_Unset"].Value ?? "(unset)";
}
