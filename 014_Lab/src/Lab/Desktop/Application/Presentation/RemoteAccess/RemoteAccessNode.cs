using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.RemoteAccess;

/// <summary>
/// How the remote-access page sees its own switch.
/// </summary>
public sealed class RemoteAccessNode
{
    private readonly IWebAccessSettingsService _settings;

    public RemoteAccessNode(IWebAccessSettingsService settings, RemoteAccessBinding binding)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(binding);
        _settings = settings;
        Binding = binding;
    }

    public RemoteAccessBinding Binding { get; }

    public string Glyph => NodeGlyphs.RemoteAccess;

    public static string Name(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text["Node_Name"];
    }

    /// <summary>
    /// The switch that is live. A launch flag beats the saved setting: the flag is what the
    /// listener did at startup.
    /// </summary>
    public bool Enabled => Binding.FixedByLaunch ? Binding.Active : _settings.Settings.RemoteEnabled;

    /// <summary>
    /// The port to show: the one the listener uses while it is active, else the configured one.
    /// </summary>
    public int Port => Binding.Active ? Binding.Port : _settings.Settings.EffectiveWebPort;

    /// <summary>
    /// Uses the saved switch rather than Enabled; StatusOf ignores it anyway when a launch flag
    /// fixes the state, so the result agrees.
    /// </summary>
    public RemoteAccessStatus Status => StatusOf(_settings.Settings.RemoteEnabled, Binding);

    /// <summary>
    /// What the screen says the service is. Pure, so it can be tested off a node.
    /// </summary>
    public static RemoteAccessStatus StatusOf(bool switchedOn, RemoteAccessBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);

        // A launch flag settles the state outright: neither the saved switch nor a missing address
        // or refusal is consulted, so it never reports NoNetwork, Starting or Failed.
        if (binding.FixedByLaunch)
        {
            return binding.Active ? RemoteAccessStatus.Listening : RemoteAccessStatus.Off;
        }

        if (!switchedOn)
        {
            return RemoteAccessStatus.Off;
        }

        // An active listener with no address reports NoNetwork rather than Listening.
        if (binding.Active)
        {
            return binding.HasAddress ? RemoteAccessStatus.Listening : RemoteAccessStatus.NoNetwork;
        }

        // Switched on but not yet active: Starting until the binding reports a refusal, then
        // Failed.
        return binding.Refused ? RemoteAccessStatus.Failed : RemoteAccessStatus.Starting;
    }

    /// <summary>
    /// Any status not listed, Off included, maps to Disabled.
    /// </summary>
    public ConnectionHealth Health => Status switch
    {
        RemoteAccessStatus.Listening => ConnectionHealth.Online,
        RemoteAccessStatus.NoNetwork or RemoteAccessStatus.Starting => ConnectionHealth.Partial,
        RemoteAccessStatus.Failed => ConnectionHealth.Offline,
        _ => ConnectionHealth.Disabled
    };

    public string StatusText(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        LocalizedString result = Status switch
        {
            RemoteAccessStatus.Listening => text["Status_Listening", Port],
            RemoteAccessStatus.NoNetwork => text["Status_NoNetwork"],
            RemoteAccessStatus.Starting => text["Status_Starting"],
            RemoteAccessStatus.Failed => text["Status_Failed"],
            _ => text["Status_Off"]
        };

        return result;
    }
}
