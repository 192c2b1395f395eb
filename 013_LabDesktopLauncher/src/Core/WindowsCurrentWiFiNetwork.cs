using System;
using System.Runtime.InteropServices;
using System.Text;

using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Launcher.Core;

/// <summary>The operating system's answer for which Wi-Fi network the machine is using, asked of the WLAN Native Wi-Fi client directly.</summary>
/// <remarks>
/// It only reads the current connection of each connected interface; it deliberately does NOT call
/// WlanScan or WlanRegisterNotification, so asking the question does not drive the radio.
///
/// Every failure path returns null rather than throwing.
/// </remarks>
internal sealed class WindowsCurrentWiFiNetwork : ICurrentWiFiNetwork
{
    private const uint ClientVersion = 2; // Windows Vista and later.
    private const uint ErrorSuccess = 0;
    private const int CurrentConnectionOpcode = 7; // wlan_intf_opcode_current_connection (wlanapi.h)
    private const int ConnectedState = 1; // wlan_interface_state_connected

    // WLAN_INTERFACE_INFO_LIST: a 4-byte count, 4 bytes of alignment, then the entries.
    private const int InterfaceListHeaderBytes = 8;
    /// <summary>
    /// The stride and offsets must match the native layout exactly. Reading with the wrong stride
    /// would land in the middle of another entry.
    /// </summary>
    private const int InterfaceInfoBytes = 532; // sizeof(WLAN_INTERFACE_INFO)
    private const int InterfaceStateOffset = 528; // InterfaceGuid (16) + description[256] (512)

    // WLAN_CONNECTION_ATTRIBUTES: isState (4), wlanConnectionMode (4), strProfileName (WCHAR[256]),
    // WLAN_ASSOCIATION_ATTRIBUTES { dot11Ssid { ULONG SSIDLength; UCHAR SSID[32]; } ... }, ...
    private const int ConnectionSsidLengthOffset = 520;
    private const int ConnectionSsidBytesOffset = 524;
    private const int MaximumSsidBytes = 32;

    /// <summary>One strict decoder for the whole process: strictness is per-instance state, not something overridable per call.</summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanOpenHandle(uint clientVersion, nint reserved, out uint negotiatedVersion, out nint clientHandle);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanEnumInterfaces(nint clientHandle, nint reserved, out nint interfaceList);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanQueryInterface(nint clientHandle, ref Guid interfaceGuid, int opCode,
        nint reserved, out uint dataSize, out nint data, nint opcodeValueType);

    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(nint memory);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanCloseHandle(nint clientHandle, nint reserved);

    public string? ConnectedSsid()
    {
        if (!OperatingSystem.IsWindows())
        {
            // Non-Windows systems return before anything from wlanapi.dll is touched.
            return null;
        }
        try
        {
            return ReadConnectedSsid();
        }
        catch (Exception exception) when (exception is DllNotFoundException
            or EntryPointNotFoundException or DecoderFallbackException or ArgumentException)
        {
            return null;
        }
    }

    private static string? ReadConnectedSsid()
    {
        if (WlanOpenHandle(ClientVersion, IntPtr.Zero, out _, out nint client) != ErrorSuccess)
        {
            return null;
        }
        nint interfaceList = IntPtr.Zero;
        try
        {
            if (WlanEnumInterfaces(client, IntPtr.Zero, out interfaceList) != ErrorSuccess
                || interfaceList == IntPtr.Zero)
            {
                return null;
            }
            // The entry count is the list's first four bytes.
            int count = Marshal.ReadInt32(interfaceList);
            for (int index = 0; index < count; index++)
            {
                // Entry 2, for example, starts at 8 + 2 × 532 = 1072 bytes into the list.
                nint info = interfaceList + InterfaceListHeaderBytes + index * InterfaceInfoBytes;
                if (Marshal.ReadInt32(info, InterfaceStateOffset) != ConnectedState)
                {
                    continue;
                }
                // The interface GUID is the first field of each entry.
                Guid interfaceId = Marshal.PtrToStructure<Guid>(info);
                string? ssid = QueryConnectedSsid(client, interfaceId);
                // The first connected interface with a readable SSID wins, and later interfaces
                // are not queried.
                if (ssid is not null)
                {
                    return ssid;
                }
            }
            return null;
        }
        finally
        {
            // The list is freed before the client handle is closed, on every path including an
            // early return.
            if (interfaceList != IntPtr.Zero)
            {
                WlanFreeMemory(interfaceList);
            }
            WlanCloseHandle(client, IntPtr.Zero);
        }
    }

    private static string? QueryConnectedSsid(nint client, Guid interfaceId)
    {
        if (WlanQueryInterface(client, ref interfaceId, CurrentConnectionOpcode, IntPtr.Zero, out uint dataSize,
                out nint data, IntPtr.Zero) != ErrorSuccess
            || data == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            // The buffer must reach at least 524 + 32 = 556 bytes, so that reading the full SSID
            // area stays inside memory the service returned.
            if (dataSize < ConnectionSsidBytesOffset + MaximumSsidBytes)
            {
                return null;
            }
            int length = Marshal.ReadInt32(data, ConnectionSsidLengthOffset);
            // A length of zero, or one beyond the 32-byte field, means there is no usable SSID.
            if (length <= 0 || length > MaximumSsidBytes)
            {
                return null;
            }
            byte[] ssidBytes = new byte[length];
            Marshal.Copy(data + ConnectionSsidBytesOffset, ssidBytes, 0, length);
            // Bytes that are not valid UTF-8 throw DecoderFallbackException here. ConnectedSsid
            // turns that into null rather than a garbled name.
            return StrictUtf8.GetString(ssidBytes);
        }
        finally
        {
            WlanFreeMemory(data);
        }
    }
}
