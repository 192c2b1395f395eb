using System.Text;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Matter.Core
{
	/// <summary>
	/// Checks a Wi-Fi network name and password and encodes them for commissioning.
	/// </summary>
	internal static class WiFiNetworkCredentialsParser
	{
		internal static (byte[] Ssid, byte[] Password) Parse(string ssid, string password)
		{
			// The name is checked first, and only the first refusal is reported.
			var refusal = MatterNetwork.CheckWiFiName(ssid) ?? MatterNetwork.CheckWiFiPassword(password);
			if (refusal != null)
			{
				throw new MatterPairingInputException(MatterPairingInputField.WiFiCredentials, refusal.ToString()!);
			}
			// A missing password is sent as an empty one.
			return (Encoding.UTF8.GetBytes(ssid), Encoding.ASCII.GetBytes(password ?? string.Empty));
		}
	}
}
