using Lab.Desktop.Domain.Features.Settings.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>The seated person's stance, named.</summary>
/// <param name="Theme">The stance this choice marks.</param>
/// <param name="NameKey">The name the choice wears, under the Theme prefix.</param>
/// <param name="Glyph">The icon it wears.</param>
public sealed record ShellThemeChoice(
    AppTheme Theme,
    string NameKey,
    string Glyph)
{
    /// <summary>The choice's localized title, built from its name.</summary>
    public String Title(IStringLocalizer text) => text["Theme_Title", text[NameKey]];
}
