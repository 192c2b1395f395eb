using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The Station Protocol node's own state: the broker's status, configuration and clients, kept
/// current as the broker changes.
/// </summary>
public sealed class StationBrokerWorkspace : ObservableState, IDisposable
{
    private readonly IStationBrokerService _broker;
    private readonly IStringLocalizer<StationBrokerStrings> _text;
    private StationBroker _configuration;

    public StationBrokerWorkspace(
        IStationBrokerService broker, IStringLocalizer<StationBrokerStrings> text)
    {
        _broker = broker;
        _text = text;
        // Copied once so the properties read a stable snapshot; it is refreshed only on Changed or
        // after a change attempt.
        _configuration = broker.Configuration;
        Node = new StationBrokerNode(this);
        // Subscribed last, once Node exists, so a handler never runs against a half-built
        // workspace.
        _broker.Changed += OnBrokerChanged;
    }

    public StationBrokerNode Node { get; }

    public StationBrokerStatus Status => _broker.Status;

    public string? Failure => _broker.Failure;

    public bool Enabled => _configuration.Enabled;

    public int Port => _configuration.Port;

    public StationBrokerAuthMode AuthMode => _configuration.AuthMode;

    /// <summary>The configured user name, or empty when none is set.</summary>
    public string Username => _configuration.Username ?? string.Empty;

    /// <summary>Whether a sign-in is held, without ever naming what it is.</summary>
    public bool HasPassword => !string.IsNullOrEmpty(_configuration.Password);

    /// <summary>Whether a password entry is present but empty.</summary>
    public bool PasswordStayedBehind => _configuration.Password is { Length: 0 };

    public IReadOnlyList<StationBrokerClient> Clients => _broker.Clients;

    public Task SetEnabledAsync(bool enabled) =>
        _broker.SetEnabledAsync(enabled, CancellationToken.None);

    /// <summary>
    /// Null when the change took, else the broker's own wording for why not.
    /// </summary>
    public Task<string?> SetPortAsync(int port) =>
        RefusedOrNullAsync(() => _broker.SetPortAsync(port, CancellationToken.None));

    /// <summary>
    /// Null when the change took, else the broker's own wording for why not, as
    /// <see cref="SetPortAsync"/>.
    /// </summary>
    public Task<string?> SetSignInAsync(
        StationBrokerAuthMode? mode, string? username, string? password) =>
        RefusedOrNullAsync(() => _broker.SetSignInAsync(mode, username, password, CancellationToken.None));

    /// <summary>
    /// Unhooks the handler so the broker service holds no reference to a disposed workspace.
    /// </summary>
    public void Dispose() => _broker.Changed -= OnBrokerChanged;

    private async Task<string?> RefusedOrNullAsync(Func<Task> change)
    {
        try
        {
            // Only a refusal is turned into words; any other failure still propagates to the
            // caller.
            await change().ConfigureAwait(false);
            return null;
        }
        catch (StationBrokerRefusalException ex)
        {
            return StationBrokerText.Refusal(ex.Refusal, _text);
        }
        finally
        {
            // Runs on success, refusal and failure alike, so the view always shows what the broker
            // now holds rather than what was asked for.
            _configuration = _broker.Configuration;
            Raise();
        }
    }

    private void OnBrokerChanged(object? sender, EventArgs e)
    {
        _configuration = _broker.Configuration;
        Raise();
    }
}
