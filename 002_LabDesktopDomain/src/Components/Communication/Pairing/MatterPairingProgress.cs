namespace Lab.Desktop.Domain.Components.Communication.Pairing;

using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// Um progresso do emparelhamento Matter: o estágio atual e se o cancelamento ainda faz
/// sentido.
/// </summary>
public readonly record struct MatterPairingProgress(
    MatterPairingStage Stage,
    bool CanCancel
);
