// Stand-in for S7CommPlusDriver: the session to a CPU by name.
// No S7CommPlus stack (nor its TLS) stands behind it: a connect answers S7Client.errCliFunctionNotImplemented,
// and every call that needs a session answers S7Client.errTCPNotConnected. It never makes up data.
namespace S7CommPlusDriver;

public class S7CommPlusConnection
{
    private bool _connected;

    /// <summary>The id of the open session; 0 while none is open.</summary>
    public uint SessionId2 { get; private set; }

    /// <summary>Opens the session; answers 0 or the library's error code.</summary>
    public int Connect(string address, string password = "", string username = "", int timeoutMs = 5000)
    {
        ArgumentException.ThrowIfNullOrEmpty(address);
        _connected = false;
        SessionId2 = 0;
        return S7Client.errCliFunctionNotImplemented;
    }

    public void Disconnect()
    {
        _connected = false;
        SessionId2 = 0;
    }

    /// <summary>Lists the CPU's variables; answers 0 or the library's error code.</summary>
    public int Browse(out List<VarInfo> varInfoList)
    {
        varInfoList = new List<VarInfo>();
        return _connected ? S7Client.errCliFunctionNotImplemented : S7Client.errTCPNotConnected;
    }

    /// <summary>Reads the addresses; each gets a value (null when not read) and an error (0 when read).</summary>
    public int ReadValues(List<ItemAddress> addresslist, out List<object> values, out List<ulong> errors)
    {
        int code = _connected ? S7Client.errCliFunctionNotImplemented : S7Client.errTCPNotConnected;
        values = addresslist.Select(_ => (object)null!).ToList();
        errors = addresslist.Select(_ => (ulong)code).ToList();
        return code;
    }

    /// <summary>Writes the values to the addresses; each address gets an error (0 when written).</summary>
    public int WriteValues(List<ItemAddress> addresslist, List<PValue> values, out List<ulong> errors)
    {
        int code = _connected ? S7Client.errCliFunctionNotImplemented : S7Client.errTCPNotConnected;
        errors = addresslist.Select(_ => (ulong)code).ToList();
        return code;
    }
}
