namespace Opc.Ua.Edge.Translator.Interfaces
{
    /// <summary>
    /// Reports the successfully commissioned Matter device.
    /// </summary>
    /// <param name="NodeId">The commissioned Matter node identifier.</param>
    public readonly record struct MatterPairingResult(ulong NodeId);
}
