/*
 * Sorts runtime status codes into three groups by fixed membership tests, and wraps a failed
 * runtime call in an IOException that also carries the call's name and status.
 */
namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal static class DaqmxErrors
{
    /// <summary>
    /// A set gives a constant-time lookup; any status not listed here is not counted as a lost
    /// device.
    /// </summary>
    private static readonly HashSet<int> DeviceLost =
    [
        -200045,
        -201003,
        -200324,
        -89130,
        -201190,
        -201438,
        -50300,
        -50401,
        -50405,
        -50803,
        -200088,
    ];

    public static bool IsDeviceLost(int status) => DeviceLost.Contains(status);

    public static bool IsTimeout(int status) => status is -200474 or -200284;

    public static bool IsReserved(int status) => status is -200022 or -50103;
}

internal sealed class DaqmxException : IOException
{
    /// <summary>A call of the runtime that answered an error status, with the runtime's text for it.</summary>
    public DaqmxException(string operation, int status, string message)
        : base(message)
    {
        Operation = operation;
        Status = status;
    }

    public string Operation { get; }

    public int Status { get; }
}
