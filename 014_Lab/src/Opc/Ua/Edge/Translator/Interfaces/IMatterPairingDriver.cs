namespace Opc.Ua.Edge.Translator.Interfaces
{
    /// <summary>A protocol driver that commissions Matter devices over Bluetooth into a network.</summary>
    public interface IMatterPairingDriver
    {
        /// <summary>
        /// Commissions the device the request names, reporting each stage it reaches; a failure is
        /// thrown as <see cref="MatterPairingException"/>.
        /// </summary>
        Task<MatterPairingResult> PairAsync(
            MatterPairingRequest request,
            IProgress<MatterPairingProgress> progress,
            CancellationToken cancellationToken);
    }
}
