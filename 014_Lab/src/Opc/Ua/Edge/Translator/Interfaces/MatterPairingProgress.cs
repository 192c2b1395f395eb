using Lab.Desktop.Domain.Components.Communication.Primitives;
namespace Opc.Ua.Edge.Translator.Interfaces
{
    /// <summary>
    /// Reports the active Bluetooth commissioning stage.
    /// </summary>
    /// <param name="Stage">The current commissioning stage.</param>
    /// <param name="CanCancel">Whether the caller may still cancel the operation.</param>
    public readonly record struct MatterPairingProgress(MatterPairingStage Stage, bool CanCancel);
}
