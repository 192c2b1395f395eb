// Stand-in for S7CommPlusDriver: its own copy of the ISO-on-TCP client, with its error codes and texts.
// No socket is opened: Connect answers errCliFunctionNotImplemented, so no PDU is ever sent or received.
namespace S7CommPlusDriver;

public class S7Client
{
    public const int errTCPSocketCreation = 0x00000001;
    public const int errTCPConnectionTimeout = 0x00000002;
    public const int errTCPConnectionFailed = 0x00000003;
    public const int errTCPReceiveTimeout = 0x00000004;
    public const int errTCPDataReceive = 0x00000005;
    public const int errTCPNotConnected = 0x00000009;
    public const int errTCPUnreachableHost = 0x00002751;
    public const int errIsoConnect = 0x00010000;
    public const int errIsoInvalidPDU = 0x00030000;
    public const int errCliNeedPassword = 0x01D00000;
    public const int errCliInvalidPassword = 0x01E00000;
    public const int errCliPasswordNotAccepted = 0x01E10000;
    public const int errCliFunctionNotImplemented = 0x02700000;
    public const int errCliUnsupportedModel = 0x02800000;
    public const int errCliUnsupportedFirmware = 0x02900000;
    public const int errOpenSSL = 0x03100000;

    /// <summary>Called with each PDU received and its length.</summary>
    public delegate void _OnDataReceived(byte[] PDU, int len);

    public _OnDataReceived? OnDataReceived;

    private bool _connected;

    public int ConnTimeout { get; set; } = 2000;

    public int RecvTimeout { get; set; } = 2000;

    public int SendTimeout { get; set; } = 2000;

    public int PLCPort { get; set; } = 102;

    private string _address = string.Empty;

    /// <summary>
    /// The TSAPs are ignored in this stub and only the address is kept, for the text of the
    /// not-connected error; the library's client keeps them for its ISO connection request.
    /// </summary>
    public int SetConnectionParams(string Address, ushort LocalTSAP, byte[] RemoteTSAP)
    {
        _address = Address;
        return 0;
    }

    public int Connect()
    {
        _connected = false;
        return errCliFunctionNotImplemented;
    }

    public int Disconnect()
    {
        _connected = false;
        return 0;
    }

    public void Send(byte[] Buffer)
    {
        if (!_connected)
        {
            throw new InvalidOperationException(ErrorText(errTCPNotConnected) + " (" + _address + ")");
        }
    }

    public static string ErrorText(int Error) => Error switch
    {
        0 => "OK",
        errTCPSocketCreation => "SYS : Error creating the Socket",
        errTCPConnectionTimeout => "TCP : Connection Timeout",
        errTCPConnectionFailed => "TCP : Connection Error",
        errTCPReceiveTimeout => "TCP : Data receive Timeout",
        errTCPDataReceive => "TCP : Error receiving Data",
        errTCPNotConnected => "TCP : Not connected",
        errTCPUnreachableHost => "TCP : Unreachable host",
        errIsoConnect => "ISO : Connection Error",
        errIsoInvalidPDU => "ISO : Invalid PDU received",
        errCliNeedPassword => "CPU : Function not authorized for current protection level",
        errCliInvalidPassword => "CPU : Invalid password",
        errCliPasswordNotAccepted => "CPU : Password not accepted",
        errCliFunctionNotImplemented => "CLI : Function not implemented",
        errCliUnsupportedModel => "CPU : Model not supported",
        errCliUnsupportedFirmware => "CPU : Firmware not supported",
        errOpenSSL => "CLI : OpenSSL error",
        _ => "CLI : Unknown error (0x" + Error.ToString("X8") + ")",
    };
}
