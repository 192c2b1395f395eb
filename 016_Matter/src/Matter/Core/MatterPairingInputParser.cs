using System;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;

namespace Matter.Core
{
	/// <summary>
	/// Turns the setup payload and the <see cref="MatterPairingNetwork"/> into typed commissioning
	/// inputs, validating every field. Invalid input is reported as
	/// <see cref="MatterPairingInputException"/> and never reaches the device.
	/// </summary>
	internal static class MatterPairingInputParser
	{
		internal static ValidatedMatterPairingInput Parse(string setupPayload, MatterPairingNetwork network)
		{
			ArgumentNullException.ThrowIfNull(network);

			var payload = MatterOnboardingPayloadParser.Parse(setupPayload);
			// Only a QR payload is checked for Bluetooth commissioning; any other payload kind
			// passes this step.
			if (payload.Kind == MatterOnboardingPayloadKind.QrCode && !payload.SupportsBluetoothCommissioning)
			{
				throw new MatterPairingInputException(
					MatterPairingInputField.SetupPayload,
					"This Matter QR payload does not advertise Bluetooth commissioning.");
			}

			var request = new CommissioningPayload
			{
				Discriminator = payload.Discriminator,
				Passcode = payload.Passcode,
				NetworkKind = network.Kind
			};
			// Only the fields for the chosen network kind are parsed, and the request's other
			// network fields stay unset.
			switch (network.Kind)
			{
				case MatterNetworkKind.WiFi:
					(request.WiFiSsid, request.WiFiCredentials) = WiFiNetworkCredentialsParser.Parse(
						network.WiFiSsid,
						network.WiFiPassword);
					break;
				case MatterNetworkKind.Thread:
					request.ThreadDataset = ThreadOperationalDatasetParser.Parse(network.ThreadOperationalDataset);
					break;
				default:
					// A network kind outside the two known ones is a caller error, not a user
					// input error, so it is not reported as a pairing input exception.
					throw new ArgumentOutOfRangeException(nameof(network), network.Kind, null);
			}

			// The request stores only the discriminator value, so its kind travels alongside it
			// for matching.
			return new ValidatedMatterPairingInput(request, payload.DiscriminatorKind);
		}
	}

	/// <summary>
	/// Parses a Thread operational dataset with the domain's parser and reports its refusal as a
	/// pairing input error.
	/// </summary>
	internal static class ThreadOperationalDatasetParser
	{
		internal static byte[] Parse(string value)
		{
			if (!Lab.Desktop.Domain.Components.Communication.Configuration.ThreadOperationalDatasetParser.TryParse(value, out var bytes, out var refusal))
			{
				throw new MatterPairingInputException(MatterPairingInputField.ThreadOperationalDataset, refusal.ToString());
			}
			return bytes!;
		}
	}

	/// <summary>
	/// Typed commissioning inputs together with the discriminator half the payload encoded, which
	/// decides how the matching pairing-mode advertisement is recognised.
	/// </summary>
	internal sealed class ValidatedMatterPairingInput
	{
		internal ValidatedMatterPairingInput(CommissioningPayload commissioningPayload, MatterDiscriminatorKind discriminatorKind)
		{
			CommissioningPayload = commissioningPayload;
			DiscriminatorKind = discriminatorKind;
		}

		internal CommissioningPayload CommissioningPayload { get; }

		internal MatterDiscriminatorKind DiscriminatorKind { get; }

		/// <summary>
		/// Whether an advertisement's long discriminator is the one the setup payload encoded.
		/// A short value selects the advertisements whose most significant nibble matches it
		/// (Matter 5.1.3.1).
		/// </summary>
		internal bool MatchesDiscriminator(ushort advertisedLongDiscriminator)
		{
			// A long discriminator has 12 bits, so a larger advertised value can match neither
			// kind.
			if (advertisedLongDiscriminator > 0x0FFF)
			{
				return false;
			}
			// For example, a short value 0xA matches every advertised value from 0xA00 to 0xAFF,
			// because 0xA5C >> 8 is 0xA.
			return DiscriminatorKind switch
			{
				MatterDiscriminatorKind.Short => (advertisedLongDiscriminator >> 8) == CommissioningPayload.Discriminator,
				MatterDiscriminatorKind.Long => advertisedLongDiscriminator == CommissioningPayload.Discriminator,
				_ => false
			};
		}
	}
}
