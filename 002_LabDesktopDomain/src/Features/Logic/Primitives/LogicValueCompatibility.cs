/*
 * Grades how well a value of the provided data type can feed an input of the accepted type, as
 * Exact, Convertible or None. Fit checks for a missing type first, then for equal or both-numeric
 * types, then consults a table keyed by the accepted type.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// The measured fit between what an input accepts and what a source provides.
/// </summary>
public static class LogicValueCompatibility
{
    /// <summary>How one accepted type sits against one provided type.</summary>
    public static LogicValueFit Fit(
        ApplicationDataType? accepted, ApplicationDataType? provided)
    {
        // A missing type on either side yields Convertible rather than None, so an unknown type is
        // never rejected here.
        if (accepted is null || provided is null)
        {
            return LogicValueFit.Convertible;
        }

        var expected = accepted.Value;
        var actual = provided.Value;
        // Through IsNumber, Integer and Real count as Exact against each other: accepted Real with
        // provided Integer gives Exact.
        if (expected == actual || (IsNumber(expected) && IsNumber(actual)))
        {
            return LogicValueFit.Exact;
        }

        // An accepted String takes any type as Convertible. Bool, Integer and Real take each other
        // or String. DateTime, Image, Icon and Color take only String. Any other pairing gives
        // None; for example, accepted DateTime with provided Bool gives None.
        return expected switch
        {
            ApplicationDataType.String => LogicValueFit.Convertible,
            ApplicationDataType.Bool or ApplicationDataType.Integer
                or ApplicationDataType.Real =>
                    actual is ApplicationDataType.Bool or ApplicationDataType.Integer
                        or ApplicationDataType.Real or ApplicationDataType.String
                            ? LogicValueFit.Convertible
                            : LogicValueFit.None,
            ApplicationDataType.DateTime =>
                actual == ApplicationDataType.String
                    ? LogicValueFit.Convertible
                    : LogicValueFit.None,
            ApplicationDataType.Image or ApplicationDataType.Icon or ApplicationDataType.Color =>
                actual == ApplicationDataType.String
                    ? LogicValueFit.Convertible
                    : LogicValueFit.None,
            _ => LogicValueFit.None,
        };
    }

    private static bool IsNumber(ApplicationDataType type) =>
        type is ApplicationDataType.Integer or ApplicationDataType.Real;
}
