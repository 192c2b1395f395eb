/*
 * Turns the value held in a tag or variable snapshot into the form named by an application data
 * type, handing each supported type to the snapshot's own ValueTo* helper.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace App.Mqtt;

/*
 * Converts the runtime TagSnapshot.Value / VariableSnapshot.Value into the
 * requested ApplicationDataType. Types without a dedicated conversion pass
 * the raw value through unchanged.
 */
internal static class ApplicationDataConverter
{
    /// <summary>
    /// The result comes back as object, so a caller must cast it according to the dataType it
    /// passed in; enum values outside the five named cases also fall through to Value.
    /// </summary>
    public static object? ConvertTagValue(TagSnapshot snapshot, ApplicationDataType dataType) => dataType switch
    {
        ApplicationDataType.Bool => snapshot.ValueToBool(),
        ApplicationDataType.Integer => snapshot.ValueToInteger(),
        ApplicationDataType.Real => snapshot.ValueToReal(),
        ApplicationDataType.String => snapshot.ValueToString(),
        ApplicationDataType.DateTime => snapshot.ValueToDateTime(),
        _ => snapshot.Value
    };

    /// <summary>
    /// This switch matches ConvertTagValue case for case, so a new ApplicationDataType case must be
    /// added to both to keep tag and variable conversions the same.
    /// </summary>
    public static object? ConvertVariableValue(VariableSnapshot snapshot, ApplicationDataType dataType) => dataType switch
    {
        ApplicationDataType.Bool => snapshot.ValueToBool(),
        ApplicationDataType.Integer => snapshot.ValueToInteger(),
        ApplicationDataType.Real => snapshot.ValueToReal(),
        ApplicationDataType.String => snapshot.ValueToString(),
        ApplicationDataType.DateTime => snapshot.ValueToDateTime(),
        _ => snapshot.Value
    };
}
