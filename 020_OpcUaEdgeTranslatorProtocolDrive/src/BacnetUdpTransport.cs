using System.IO.BACnet;
using System.Net.Sockets;
using System.Reflection;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The BACnet/IP datagram transport.
/// <br/><br/>
/// Teardown is our own: a read loop waiting on a socket is only ended when
/// that socket is disposed, which completes the pending read with an error.
/// This transport therefore marks the base type as disposing, takes both of
/// its sockets, clears them and disposes them, so that the process can end.
/// <br/><br/>
/// It reaches three non-public fields of the base type: the two sockets and
/// the disposing flag. When any of them is not found, the base type's own
/// close runs instead.
/// </summary>
internal sealed class BacnetUdpTransport : BacnetIpUdpProtocolTransport
{
    /// <summary>
    /// Only instance fields are looked up, whatever their access; the three fields sought are
    /// non-public.
    /// </summary>
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic;

    private static readonly FieldInfo? SharedField = Field(
        "_sharedConn", typeof(UdpClient));

    private static readonly FieldInfo? ExclusiveField = Field(
        "_exclusiveConn", typeof(UdpClient));

    private static readonly FieldInfo? DisposingField = Field(
        "_disposing", typeof(bool));

    /// <summary>
    /// Zero until the first Dispose, then one; Interlocked keeps two racing calls from both tearing
    /// down.
    /// </summary>
    private int _closed;

    public BacnetUdpTransport(int port, string localEndpointIp)
        : base(port,
            /* allowSharing */ false,
            /* exclusiveBroadcast */ false,
            /* maxPayload */ 1472,
            localEndpointIp,
            BacnetMaxAdpu.MAX_APDU1476)
    { }

    /// <summary>
    /// All three fields must resolve with the expected types, or the reflective teardown is skipped
    /// entirely.
    /// </summary>
    internal static bool SocketsReachable
        => SharedField is not null
            && ExclusiveField is not null
            && DisposingField is not null;

    public override void Dispose()
    {
        // Idempotent: the sockets are taken and disposed only once.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
        {
            return;
        }

        if (!SocketsReachable)
        {
            // The base close runs only on this path, never after the sockets were taken here.
            base.Dispose();
            return;
        }

        // Set the disposing flag first, then take both sockets, clear the
        // fields and dispose the sockets, which ends any read parked on them.
        DisposingField!.SetValue(this, true);
        // Both sockets are read before either field is cleared, so neither reference is lost.
        UdpClient? exclusive = (UdpClient?)ExclusiveField!.GetValue(this);
        UdpClient? shared = (UdpClient?)SharedField!.GetValue(this);
        ExclusiveField.SetValue(this, null);
        SharedField.SetValue(this, null);
        AbortReceive(exclusive);
        AbortReceive(shared);
    }

    private static void AbortReceive(UdpClient? connection)
    {
        try
        {
            // Disposing the underlying socket completes a pending receive with an error; a null
            // client or socket is passed over.
            connection?.Client?.Dispose();
        }
        catch (Exception)
        {
            // Ending anyway.
        }
    }

    private static FieldInfo? Field(string name, Type type)
    {
        // A field renamed or retyped in the base type yields null rather than a mismatched
        // FieldInfo.
        FieldInfo? field = typeof(BacnetIpUdpProtocolTransport).GetField(name, Instance);
        return field is not null && field.FieldType == type
            ? field
            : null;
    }
}
