using System.Security.Cryptography;

using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Matter.Core;

/// <summary>
/// Everything needed to commission a Matter device: discovery target (discriminator),
/// PASE authenticator (passcode), and the network credential to provision afterwards.
/// </summary>
public class CommissioningPayload
{
    public ushort Discriminator { get; set; }

    /// <summary>The 27-bit passcode; mutable so the caller can wipe it once encoded.</summary>
    public uint Passcode { get; set; }

    public MatterNetworkKind NetworkKind { get; set; }
    public byte[]? ThreadDataset { get; set; }

    /// <summary>Wi-Fi SSID as raw bytes.</summary>
    public byte[]? WiFiSsid { get; set; }

    /// <summary>Wi-Fi passphrase/credentials as raw bytes.</summary>
    public byte[]? WiFiCredentials { get; set; }

    /// <summary>Zeros every secret field and drops the buffer references so nothing lingers on the heap.</summary>
    internal void ClearSecrets()
    {
        ThreadDataset = Zeroed(ThreadDataset);
        WiFiSsid = Zeroed(WiFiSsid);
        WiFiCredentials = Zeroed(WiFiCredentials);
        Passcode = 0;
        Discriminator = 0;
    }

    private static byte[]? Zeroed(byte[]? buffer)
    {
        if (buffer is not null)
        {
            // Wipes the array in place, so any other holder of the same array also sees zeros
            // afterwards; ZeroMemory is not removed by the optimizer.
            CryptographicOperations.ZeroMemory(buffer);
        }

        // Always null, so each caller's assignment also drops its reference to the wiped buffer.
        return null;
    }
}
