namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>A non-success status from the VISA library, with its own description.</summary>
internal sealed class VisaException : IOException
{
    /// <summary>
    /// The VISA function that returned the status.
    /// </summary>
    public string Operation { get; }

    /// <summary>
    /// Negative; its meaning comes from VisaConstants.
    /// </summary>
    public int Status { get; }
}
