using System;

namespace Opc.Ua.Edge.Translator.Interfaces
{
    /// <summary>
    /// Contains the credentials for one Bluetooth commissioning attempt.
    /// </summary>
    public sealed class MatterPairingRequest
    {
        /// <summary>
        /// Initializes the commissioning request.
        /// </summary>
        /// <param name="setupPayload">The Matter setup payload or code.</param>
        /// <param name="network">The network selection.</param>
        public MatterPairingRequest(string setupPayload, MatterPairingNetwork network)
        {
            // Null is rejected at construction, so SetupPayload is never null afterwards. An empty
            // payload is still accepted.
            SetupPayload = setupPayload ?? throw new ArgumentNullException(nameof(setupPayload));
            // The network's own factories already fixed its kind and fields, so this only guards
            // the reference.
            Network = network ?? throw new ArgumentNullException(nameof(network));
        }

        /// <summary>
        /// Gets the Matter setup payload or setup code.
        /// </summary>
        public string SetupPayload { get; }

        /// <summary>
        /// Gets the Wi-Fi or Thread network into which the device is commissioned.
        /// </summary>
        public MatterPairingNetwork Network { get; }
    }
}
