/*
 * Turns a categorized Matter commissioning failure into an exception whose message is a fixed
 * sentence chosen only by the category. The message never comes from the provider's exception text
 * or from any credential. The constructor picks that sentence through GetSafeMessage while calling
 * the base constructor. It then stores the category and the optional node identifier for callers.
 * The provider cause still travels as InnerException, so logging it remains the caller's choice.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;
using System;

namespace Opc.Ua.Edge.Translator.Interfaces
{
    /// <summary>
    /// Reports a diagnosable Matter commissioning failure without carrying device credentials
    /// or Fabric material.
    /// </summary>
    public sealed class MatterPairingException : Exception
    {
        /// <summary>
        /// Initializes the failure.
        /// </summary>
        /// <param name="failure">The categorized commissioning failure.</param>
        /// <param name="commissionedNodeId">The target node identifier, when the target is known.</param>
        /// <param name="innerException">The provider cause. It is not exposed as an arbitrary message.</param>
        public MatterPairingException(
            MatterPairingFailure failure,
            ulong? commissionedNodeId = null,
            Exception? innerException = null)
            : base(GetSafeMessage(failure), innerException)
        {
            // Callers should branch on this category rather than parse Message, because the same
            // text is produced for every instance with the same category.
            Failure = failure;
            // Stays null when the failure happened before a target node was known, for example
            // when the setup code was invalid.
            CommissionedNodeId = commissionedNodeId;
        }

        /// <summary>
        /// Gets the categorized commissioning failure.
        /// </summary>
        public MatterPairingFailure Failure { get; }

        /// <summary>
        /// Gets the target node identifier, when the target is known.
        /// </summary>
        public ulong? CommissionedNodeId { get; }

        /// <summary>
        /// This method must be static because it runs inside the base constructor call, where the
        /// instance cannot yet be referenced.
        /// </summary>
        private static string GetSafeMessage(MatterPairingFailure failure)
        {
            // Each listed category maps to one constant sentence. Any unlisted value, including a
            // cast such as (MatterPairingFailure)99, falls to the generic message instead of
            // throwing, so building the exception cannot itself fail here.
            return failure switch
            {
                MatterPairingFailure.InvalidSetupCode => "The Matter setup code is invalid.",
                MatterPairingFailure.InvalidThreadDataset => "The Thread Operational Dataset is invalid.",
                MatterPairingFailure.InvalidWiFiCredentials => "The Wi-Fi name or password is invalid.",
                MatterPairingFailure.BluetoothUnavailable => "Bluetooth is not available on this computer.",
                MatterPairingFailure.BluetoothPermissionDenied => "Bluetooth access was denied.",
                MatterPairingFailure.BluetoothDisabled => "Bluetooth is turned off.",
                MatterPairingFailure.DeviceNotFound => "The Matter device was not found over Bluetooth.",
                MatterPairingFailure.SetupCodeRejected => "The Matter device rejected the setup code.",
                MatterPairingFailure.DeviceNeedsWiFi =>
                    "The device joins by Wi-Fi and the chosen network is Thread.",
                MatterPairingFailure.DeviceNeedsThread =>
                    "The device joins by Thread and the chosen network is Wi-Fi.",
                MatterPairingFailure.DeviceUsesEthernet =>
                    "The device is wired, and pairing over Bluetooth does not serve it.",
                MatterPairingFailure.DeviceNetworkNotReported =>
                    "The device did not report which network it joins.",
                MatterPairingFailure.WiFiNetworkNotFound => "The device did not find the Wi-Fi network.",
                MatterPairingFailure.WiFiAuthenticationFailed => "The Wi-Fi network refused the password.",
                MatterPairingFailure.NetworkJoinFailed =>
                    "The device was paired but did not join the network.",
                MatterPairingFailure.OperationalSessionFailed =>
                    "The device joined the network, but the secure session with it or the completion of the pairing failed.",
                MatterPairingFailure.FabricPersistenceFailed => "The Matter Fabric could not be saved.",
                MatterPairingFailure.CommissioningBusy => "Another Matter device is already being paired.",
                _ => "Matter pairing failed.",
            };
        }
    }
}
