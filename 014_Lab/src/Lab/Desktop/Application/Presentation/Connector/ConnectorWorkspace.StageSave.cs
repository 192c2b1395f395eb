using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ConnectorWorkspace
{
    /// <summary>
    /// Loads the device from the store, lets <paramref name="edit"/> change that copy, saves it and then lets
    /// <paramref name="converge"/> bring the tree into step. False, with nothing saved, when the device is no longer
    /// stored. A throwing save leaves the tree as it was.
    /// </summary>
    private async Task<bool> DoSaveAsync(Guid deviceId, Func<Device, Task> edit, Action converge)
    {
        var loaded = await LoadDeviceFromStoreAsync(deviceId).ConfigureAwait(false);
        if (loaded is null)
            return false;
        await edit(loaded).ConfigureAwait(false);
        await _provisioning.SaveDeviceAsync(loaded).ConfigureAwait(false);
        converge();
        return true;
    }
}

/// <summary>The rules a numeric transform stage (factor and offset) is stored by.</summary>
internal static class NumericTransform
{
    /// <summary>
    /// The stage as it is stored: null when the factor or the offset is not a finite number, or when an enabled
    /// stage has a factor whose reciprocal is not finite (zero or subnormal), since a write could not be reversed
    /// through it. A negative zero is stored as zero.
    /// </summary>
    public static (bool Enabled, double Factor, double Offset)? Normalize(bool enabled, double factor, double offset)
    {
        if (!double.IsFinite(factor) || !double.IsFinite(offset))
            return null;
        if (enabled && (factor == 0d || !double.IsFinite(1d / factor)))
            return null;
        return (enabled, factor + 0d, offset + 0d);
    }
}
