namespace Lab.Desktop.Domain.Components.Communication.Definitions;

/// <summary>
/// An input refused before anything was changed. It is an <see cref="ArgumentException"/> whose
/// message is the refusal's English sentence; <see cref="Refusal"/> keeps the coded reason and its
/// values for localized display.
/// </summary>
public sealed class ConnectorInputRefusalException : ArgumentException
{
    public ConnectorInputRefusalException(ConnectorRefusal refusal)
        : base((refusal ?? throw new ArgumentNullException(nameof(refusal))).ToString())
    {
        Refusal = refusal;
    }

    public ConnectorRefusal Refusal { get; }
}
