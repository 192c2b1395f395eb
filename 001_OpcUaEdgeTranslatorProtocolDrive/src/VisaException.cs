namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>A non-success status from the VISA library, with its own description.</summary>
internal sealed class VisaException : IOException
{
    public VisaException(string operation, int status, string description)
        : base($"{operation} failed with VISA status {status}: {description}")
    {
        Operation = operation;
        Status = status;
    }

    /// <summary>
    /// The VISA function that returned the status.
    /// </summary>
    public string Operation { get; }

    /// <summary>
    /// Negative; its meaning comes from VisaConstants.
    /// </summary>
    public int Status { get; }
}
