using System;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Application.Shell;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// Refusing a non-integer written to an integer point here, where the reason is said — rather than silently
/// rounding inside the client library, where the operator is never told.
/// </summary>
internal static class IntegerPoint
{
    /// <summary>Whether the target is an integer reading — engineering or internal both.</summary>
    internal static bool Holds(object? target)
        => target switch
        {
            Tag tag => OpcUaClrType.IsInteger(tag.EngineeringType),
            VariableDefinition variable => variable.OutputType == ApplicationDataType.Integer,
            _ => false,
        };

    /// <summary>Why <paramref name="value"/> is refused at an integer point, else nothing.</summary>
    internal static string? Refusal(object? target, double value, IStringLocalizer? text,
        DecimalSeparatorStyle separator = DecimalSeparatorStyle.Point)
    {
        // Anything that is not an integer point, NaN or infinity, or already whole passes with no
        // refusal; only a finite fraction written to an integer target is refused.
        if (!Holds(target) || !double.IsFinite(value) || Math.Round(value) == value)
        {
            return null;
        }

        // The value is echoed in the station's separator with up to fifteen places, so 3.75 shows
        // as typed and not rounded.
        return Say(text, "Command_RefusedInteger", StationDecimal.Write(value, "0.###############", separator));
    }

    /// <summary>
    /// Without a localizer, or with a null value, the key itself becomes the refusal text.
    /// </summary>
    private static string Say(IStringLocalizer? text, string key, params object[] arguments)
        => text?[key, arguments].Value ?? key;
}
