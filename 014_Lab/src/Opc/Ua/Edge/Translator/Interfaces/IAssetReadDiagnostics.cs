using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.Interfaces;

/// <summary>An asset that can say why a read of a tag gave no value.</summary>
public interface IAssetReadDiagnostics
{
    /// <summary>Why the last read of <paramref name="tag"/> gave no value, or null when the asset knows of no reason.</summary>
    AssetReadRefusal? ExplainMissingValue(AssetTag tag);
}

/// <summary>
/// An asset that restores its own connection after losing it, so the runtime leaves the reconnecting to it rather
/// than replacing it.
/// </summary>
public interface ISelfRecoveringAsset
{
}

/// <summary>An asset that looks at the device's own status once per polling pass, after the reads.</summary>
public interface IStatusRefreshingAsset
{
    Task RefreshStatusAsync(CancellationToken cancellationToken);
}
