using Lab.Desktop.Domain.Components.Communication.Definitions;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>An exception that carries the structured connector refusal it stands for.</summary>
public interface IConnectorRefusal
{
    /// <summary>The refusal, with its reason and arguments.</summary>
    ConnectorRefusal Refusal { get; }
}
