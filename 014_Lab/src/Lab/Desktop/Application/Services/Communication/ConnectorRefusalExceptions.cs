using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Domain.Components.Communication;

/// <summary>A connector change the provisioning refused, with the refusal it stands for.</summary>
public sealed class ConnectorRefusalException(ConnectorRefusal refusal)
    : InvalidOperationException(Format(refusal)), IConnectorRefusal
{
    public ConnectorRefusal Refusal { get; } = refusal;

    private static string Format(ConnectorRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        return refusal.ToString();
    }
}

/// <summary>A Matter network the provisioning refused to store, with the refusal it stands for.</summary>
public sealed class MatterNetworkRefusalException(MatterNetworkRefusal refusal)
    : InvalidOperationException(Format(refusal))
{
    public MatterNetworkRefusal Refusal { get; } = refusal;

    private static string Format(MatterNetworkRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        return refusal.ToString();
    }
}

