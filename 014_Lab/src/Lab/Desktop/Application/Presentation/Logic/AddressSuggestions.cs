/*
 * Builds the suggestion list for an address box by reading the type that box accepts. Each browsed
 * point with an address is checked against that accepted type, and points that do not fit at all
 * are dropped. The rest are sorted by fit strength first, then by a weight taken from the address
 * root. Type names are localized when a localizer is given, and the recorded names are used
 * otherwise.
 */
namespace Lab.Desktop.Application.Presentation.Logic;

using Microsoft.Extensions.Localization;

using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
///     For every address box, the browsed points that agree with the value read back where it is typed,
///     strongest first with metadata ahead of the classic reference table.
/// </summary>
public static class AddressSuggestions
{
    public static IReadOnlyList<AddressSuggestion> For(
        IReadOnlyList<LogicBrowseNode> points,
        ApplicationDataType? accepted,
        IStringLocalizer? vocabulary = null)
    {
        var ranked = new List<(LogicValueFit Fit, int Weight, AddressSuggestion Suggestion)>(points.Count);

        foreach (var point in points)
        {
            // Points without an address have no expression text to offer, so they are skipped.
            if (point.Address is not { } address)
            {
                continue;
            }

            var fit = LogicValueCompatibility.Fit(accepted, point.ValueType);

            if (fit is LogicValueFit.None)
            {
                continue;
            }

            ranked.Add((
                fit,
                LogicSuggestionPolicy.Weight(address.Root),
                new AddressSuggestion(
                    Address:  address.ToExpressionText(),
                    Glyph:    LogicGlyphs.ForValueType(point.ValueType),
                    TypeName: vocabulary is { } text
                        ? ValueCategoryNames.For(point.ValueType, text)
                        : ValueCategoryNames.Recorded(point.ValueType))));
        }

        // LINQ ordering is stable, so points tied on fit and weight keep their browse order.
        return [.. ranked
            .OrderByDescending(entry => entry.Fit)
            .ThenByDescending(entry => entry.Weight)
            .Select(entry => entry.Suggestion)];
    }
}
