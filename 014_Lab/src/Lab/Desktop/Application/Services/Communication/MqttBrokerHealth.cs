using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Entities;


namespace Lab.Desktop.Application.Services.Communication;

/// <summary>An enabled connection, with whether it is currently able to carry a session.</summary>
/// <param name="Id">The connection's identity.</param>
/// <param name="Health">Whether the connection can carry a session.</param>
/// <param name="State">Why, when it cannot.</param>
/// <param name="Diagnostic">The fault-recorder text, when it does not.</param>
public sealed record MqttBrokerHealth (Guid Id, ConnectionHealth Health, MqttBrokerState State, string Diagnostic);
