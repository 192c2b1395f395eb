using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The words presentation uses for the built-in Modbus server: its name, its status, its clients,
/// why a row serves no value, and why a change was refused.
/// </summary>
public static class ModbusServerText
{
    /// <summary>
    /// Every method here throws on a null localizer, except Value, which takes none, and Of, which
    /// passes text on to Refusal and so fails there only when the exception is a refusal.
    /// </summary>
    public static string Name(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return text["Node_Name"];
    }

    public static string Status(ModbusServerStatus status, int port, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Off, RuntimeStopped and any status not listed here take no port, and an unknown status
        // reads as Off. Listening, PortInUse and Failed fill the port into their sentence.
        return status switch
        {
            ModbusServerStatus.Off => text["Status_Off"],
            ModbusServerStatus.Listening => text["Status_Listening", port],
            ModbusServerStatus.PortInUse => text["Status_PortInUse", port],
            ModbusServerStatus.Failed => text["Status_Failed", port],
            ModbusServerStatus.RuntimeStopped => text["Status_RuntimeStopped"],
            _ => text["Status_Off"],
        };
    }

    public static string Clients(int count, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Zero and one have their own resource keys. Every other count, negatives included, goes
        // to Clients_Many with the number filled in.
        return count switch
        {
            0 => text["Clients_None"],
            1 => text["Clients_One"],
            _ => text["Clients_Many", count],
        };
    }

    /// <summary>Why a row shows no value, or <see langword="null"/> when it shows one.</summary>
    public static string? Gap(ModbusServedGap gap, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // A gap this switch does not know reads as "shows a value" (null), the same as None.
        return gap switch
        {
            ModbusServedGap.None => null,
            ModbusServedGap.NoSource => text["Gap_NoSource"].Value,
            ModbusServedGap.SourceRemoved => text["Gap_SourceRemoved"].Value,
            ModbusServedGap.NoGoodValue => text["Gap_NoGoodValue"].Value,
            ModbusServedGap.NotRepresentable => text["Gap_NotRepresentable"].Value,
            _ => null,
        };
    }

    /// <summary>The served value as text, or a dash when the reading holds no good value.</summary>
    public static string Value(ModbusServedReading reading)
    {
        ArgumentNullException.ThrowIfNull(reading);

        // A good reading whose value has no text form also shows the dash, so a dash can mean
        // either case.
        return reading.Good ? ValueConversion.ToText(reading.Value) ?? "—" : "—";
    }

    /// <summary>The refusal's reason as a sentence, filled in with its arguments.</summary>
    public static string Refusal(ModbusServerRefusal refusal, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        ArgumentNullException.ThrowIfNull(text);

        // The resource key is built from the reason's name, e.g. a reason named PortInUse looks up
        // "Refusal_PortInUse". Renaming a reason therefore needs the resource renamed too.
        return text[$"Refusal_{refusal.Reason}", [.. refusal.Arguments]];
    }

    /// <summary>The reason a change was turned away with, or <see langword="null"/> when the exception
    /// is no refusal.</summary>
    public static string? Of(Exception exception, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // The refusal is looked for on the exception itself first, then on its innermost cause, so
        // a refusal wrapped in another exception is still found.
        return (exception as ModbusServerRefusalException ?? exception.GetBaseException() as ModbusServerRefusalException)?.Refusal is { } refusal
            ? Refusal(refusal, text)
            : null;
    }
}
