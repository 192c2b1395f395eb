using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.Interfaces;

/// <summary>An asset whose session and the equipment behind it can be apart (a gateway, a broker): it says whether the equipment answers.</summary>
public interface IEquipmentConnectionAsset
{
    /// <summary>Whether the equipment behind the session has been observed to answer; null when it cannot tell.</summary>
    bool? EquipmentConnected { get; }
}

/// <summary>
/// A driver whose assets share a transport (a serial line, a pooled session) and hold its
/// configuration while they exist: the lease keeps that configuration until it is disposed.
/// </summary>
public interface IAssetConfigurationLeaseProvider
{
    /// <summary>Holds the shared configuration the description names; null when it names none.</summary>
    IDisposable? AcquireConfigurationLease(ThingDescription thingDescription);
}
