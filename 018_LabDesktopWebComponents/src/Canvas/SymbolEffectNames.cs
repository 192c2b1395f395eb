/*
 * Turns a symbol binding kind into a localized effect name. It maps the kind to a resource key and
 * looks that key up through the supplied localizer.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

internal static class SymbolEffectNames
{
    public static string For(SymbolBindKind kind, IStringLocalizer text)
    {
        // The check runs before the lookup, so a null localizer throws ArgumentNullException and
        // not a NullReferenceException.
        ArgumentNullException.ThrowIfNull(text);
        // The indexer returns a LocalizedString, which converts implicitly to its Value. Any kind
        // not listed, including undefined enum values, uses the Effect_Invalid key.
        return text[kind switch
        {
            SymbolBindKind.Rotate          => "Effect_Rotate",
            SymbolBindKind.Opacity         => "Effect_Opacity",
            SymbolBindKind.Fill            => "Effect_Fill",
            SymbolBindKind.Visible         => "Effect_Visible",
            SymbolBindKind.Text            => "Effect_Text",
            SymbolBindKind.Translate       => "Effect_Translate",
            SymbolBindKind.Scale           => "Effect_Scale",
            SymbolBindKind.Stroke          => "Effect_Stroke",
            SymbolBindKind.Spin            => "Effect_Spin",
            SymbolBindKind.SpinEnabled     => "Effect_SpinEnabled",
            SymbolBindKind.FillColor       => "Effect_FillColor",
            SymbolBindKind.StrokeColor     => "Effect_StrokeColor",
            SymbolBindKind.StrokeWidth     => "Effect_StrokeWidth",
            _ => "Effect_Invalid"
        }];
    }
}
