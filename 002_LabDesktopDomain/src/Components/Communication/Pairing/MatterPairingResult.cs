namespace Lab.Desktop.Domain.Components.Communication.Pairing;

/// <summary>
/// O resultado do emparelhamento Matter — o <b>NodeID</b> do dispositivo comissionado.
/// </summary>
public readonly record struct MatterPairingResult(ulong NodeId);
