using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>OPC UA server panel content. Presentation only — the shell owns the window chrome.</summary>
public partial class OpcUaServerPanel : ObservingComponent, IDisposable
{
    /// <summary>The hosting page; receives the shared reply closure through <c>RunOpcUaCommandAsync</c>.</summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = null!;
    [Inject] private IStringLocalizer<OpcUaStrings> L { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.OpcUaServerStrings> LayerText { get; set; } = null!;
    [Inject] private OpcUaServerWorkspace Workspace { get; set; } = null!;
    [Inject] private ICommunicationService Communication { get; set; } = null!;
    [Inject] private IServerConfiguration ServerConfig { get; set; } = null!;
    [Inject] private IWebAccessSettingsService WebAccess { get; set; } = null!;
    [Inject] private IMcpSettingsService Mcp { get; set; } = null!;
    [Inject] private IModbusServerService StationModbusServer { get; set; } = null!;
    [Inject] private IStationBrokerService StationMqttBroker { get; set; } = null!;
    [Inject] private IServerPortProbe PortProbe { get; set; } = null!;
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;

    /// <summary>The port applier's refusal vocabulary, shared with the settings page.</summary>
    [Inject] private IStringLocalizer<SettingsStrings> PortText { get; set; } = null!;

    private string _draftApplicationName = string.Empty;
    private string _draftNetworkName = string.Empty;
    private int _draftPort;
    private string? _portRefusal;
    private string? _networkNameRefusal;
    private ServerAuthMode _draftAuthMode = ServerAuthMode.Anonymous;
    private string _draftUsername = string.Empty;
    private string _draftPassword = string.Empty;
    private CancellationTokenSource? _tickCts;

    private const int UsernameMaxLength = 64;

    /// <summary>Below every shipping OPC UA profile's floor — one rule for every affordance.</summary>
    private const int PasswordMinLength = 8;

    /// <summary>Keeps the stored bytes a readable size, not a cryptographic limit.</summary>
    private const int PasswordMaxLength = 128;

    protected override void OnInitialized()
    {
        Observe(Workspace);
        Observe(h => Gate.Changed += h, h => Gate.Changed -= h);
        // A plain event subscription, not an Observe call, so it must be removed by hand in
        // Dispose.
        ServerConfig.Changed += OnServerConfigurationChanged;
        SyncDraft();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            _tickCts = new CancellationTokenSource();
            // The loop is started and not awaited; Dispose cancels it through this token.
            _ = TickLoopAsync(_tickCts.Token);
        }
    }

    private async Task TickLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            // The tick resumes off the renderer's context, so the state change is marshalled
            // through InvokeAsync. Each tick re-reads the uptime and counts.
            while (await timer.WaitForNextTickAsync(cancellationToken))
                await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException) { }
    }

    private void OnServerConfigurationChanged(object? sender, EventArgs e) =>
        InvokeAsync(() => { SyncDraft(); StateHasChanged(); });

    /// <summary>
    /// Hides the base Dispose, so it runs only when called through this type or IDisposable. The
    /// base is disposed first, then the configuration handler and the tick loop.
    /// </summary>
    public new void Dispose()
    {
        base.Dispose();
        ServerConfig.Changed -= OnServerConfigurationChanged;
        _tickCts?.Cancel();
        _tickCts?.Dispose();
    }

    /// <summary>
    /// Any tone outside the three mapped ones, including Neutral, falls to the idle style.
    /// </summary>
    private string FaceplateClass => HealthDot(Workspace.Node.Health) switch
    {
        StateDot.DotState.Success => "cn-faceplate is-online",
        StateDot.DotState.Caution => "cn-faceplate is-degraded",
        StateDot.DotState.Critical => "cn-faceplate is-offline",
        _ => "cn-faceplate is-idle",
    };

    /// <summary>The served device count — the figure the connector tree shows, by the same authored truth.</summary>
    private int DeviceCount => Communication.Connector.Devices.Count;

    /// <summary>Distinct drivers behind the served devices — which media this endpoint actually carries.</summary>
    private int DriverCount => Communication.Connector.Devices.Select(device => device.DriverKind).Distinct().Count();

    /// <summary>Elapsed, while the server is on. No start instant is the dash.</summary>
    private string Uptime
    {
        get
        {
            // No start instant, or a stopped server, shows the dash even if a start time remains.
            if (Communication.StartedAt is not { } startedAt || !Communication.IsServerRunning)
                return "—";
            var elapsed = DateTimeOffset.Now - startedAt;
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;         // keep a clock correction off the UI
            // Hours are not capped at 24. For example, 26 hours and 5 seconds shows as "26h 0m
            // 5s", and 75 seconds shows as "1m 15s".
            return elapsed.TotalHours >= 1
                ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m {elapsed.Seconds}s"
                : elapsed.TotalMinutes >= 1
                    ? $"{elapsed.Minutes}m {elapsed.Seconds}s"
                    : $"{elapsed.Seconds}s";
        }
    }

    /// <summary>The host log counted by the severities the two meters name.</summary>
    private (int Errors, int Warnings) LogCounts
    {
        get
        {
            var errors = 0;
            var warnings = 0;
            foreach (var log in Communication.Logs)
            {
                // Severities other than Error and Warning are not counted on either meter.
                if (log.Severity is LogSeverity.Error) errors++;
                else if (log.Severity is LogSeverity.Warning) warnings++;
            }
            return (errors, warnings);
        }
    }

    private bool CanViewEvents => Gate.Can(LocalPermission.EventsView);

    private Task OpenEventsWindow() =>
        InteropGuard.OptionalAsync(() =>
            JS.InvokeVoidAsync("fentatiaSettings.postHost", "open-events-window", null).AsTask());

    /// <summary>Shared with the page-rendered status card — one tone mapping for both.</summary>
    internal static StateDot.DotState HealthDot(ConnectionHealth health) => health switch
    {
        ConnectionHealth.Online => StateDot.DotState.Success,
        ConnectionHealth.Partial => StateDot.DotState.Caution,
        ConnectionHealth.Offline => StateDot.DotState.Critical,
        _ => StateDot.DotState.Neutral,
    };

    private bool IsServerListening => Communication.IsServerRunning;

    /// <summary>
    /// The gate state behind the fields' lock: a reason is named, or the page refuses configuration.
    /// </summary>
    private bool FieldsLocked => FieldsLockedReason is not null || !Page.CanConfigureConnector;

    /// <summary>
    /// The page's own reason wins, then a command in flight, then a running server. Null means the
    /// fields are editable unless the page refuses configuration.
    /// </summary>
    private string? FieldsLockedReason => Page.ConfigureSituationReason
        ?? (Page.OpcUaServerBusy ? L["Server_CommandInFlight"].Value
            : IsServerListening ? L["Server_StopToEditEndpoint"].Value
            : null);
    /// <summary>
    /// Credentials are editable only in username-and-password mode and only while the fields are
    /// unlocked.
    /// </summary>
    private bool CredentialsEnabled => _draftAuthMode == ServerAuthMode.UsernamePassword && !FieldsLocked;

    /// <summary>A password is machine-owned and never rendered back; this only says whether one is on file.</summary>
    private bool PasswordStored => !string.IsNullOrEmpty(ServerConfig.Password);

    /// <summary>Why the configuration cannot be applied, or null when it can — one truth for the button and its tooltip.</summary>
    private string? ApplyBlockReason => FieldsLockedReason
        ?? (ServerConfig.IsLoaded ? null : L["Server_ConfigUnreadableRefusal"].Value);

    private void SyncDraft()
    {
        _draftPort = ServerConfig.Port;
        _portRefusal = null;
        _draftApplicationName = ServerConfig.ApplicationName;
        _draftNetworkName = ServerConfig.NetworkName;
        _networkNameRefusal = null;
        _draftAuthMode = ServerConfig.AuthMode;
        _draftUsername = ServerConfig.Username;
        _draftPassword = string.Empty;          // never carry a typed password across a reload
    }

    private void SetAuthMode(ServerAuthMode mode)
    {
        // The radio is disabled when locked, but the draft is still guarded here so a late change
        // event cannot alter it.
        if (!FieldsLocked) _draftAuthMode = mode;
    }

    /// <summary>
    /// Sequence numbers are fixed literals, which the render tree diffing relies on. Both radios
    /// share one name so the browser treats them as one group.
    /// </summary>
    private RenderFragment RenderAuthRadio(ServerAuthMode mode, string label) => builder =>
    {
        var locked = FieldsLocked;
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "ui-radio" + (locked ? " disabled" : string.Empty));
        builder.AddAttribute(2, "title", FieldsLockedReason);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "radio");
        builder.AddAttribute(5, "name", "opcua-auth-mode");
        builder.AddAttribute(6, "checked", _draftAuthMode == mode);
        builder.AddAttribute(7, "disabled", locked);
        // The lambda captures this radio's mode, so each input sets only its own value.
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create(this, () => SetAuthMode(mode)));
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddContent(10, label);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// The OPC UA house's one-field range refusal — the same shape as the Modbus and broker drafts beside it, so
    /// clearing the box reads its range and never a capacity that calls a blank field taken.
    /// </summary>
    internal static string? OpcUaPortRefusal(int port, IStringLocalizer text) =>
        port is >= 1 and <= 65535 ? null : StationPortRefusal.Range(text);

    /// <summary>
    /// The same apply front door, with the port named on every path: the range first, then the station's shared
    /// port rules against the web, agent, Modbus and broker ports and the host's own probe.
    /// </summary>
    internal static string? OpcUaPortMoveRefusal(int port, int webPort, int agentPort, bool isFree,
        IStringLocalizer text, int? modbusPort = null, int? brokerPort = null) =>
        OpcUaPortRefusal(port, text) ?? StationPortRefusal.Of(port, webPort, agentPort, null, isFree, text,
            modbusPort, brokerPort);

    private void OnPortChanged(string text)
    {
        // Text that does not read as a number clears the refusal and leaves the last good port as
        // the draft.
        if (!StationPortRefusal.TryReadNumber(text, out var port))
        {
            _portRefusal = null;                  // ignore a half-typed number; nothing is broken yet
            return;
        }

        // Only the range is checked per keystroke; conflicts with other ports are tested on Apply.
        var refusal = OpcUaPortRefusal(port, PortText);
        if (refusal is not null)
        {
            _portRefusal = refusal;
            // A refused port puts the draft back to the stored port, so Apply never sees it.
            _draftPort = ServerConfig.Port;          // never carry the bad value off this field
            return;
        }

        _portRefusal = null;
        _draftPort = port;
    }

    /// <summary>
    /// One rule, two call sites — the gate holds identically on a keystroke and on Apply: the host's name is
    /// legal or empty, and never an address.
    /// </summary>
    internal static string? OpcUaNetworkNameRefusal(string networkName, IStringLocalizer text) =>
        string.IsNullOrWhiteSpace(networkName) || HostNameDeclaration.IsHostName(networkName)
            ? null
            : text["Server_NetworkNameNotAHostName", networkName.Trim()].Value;

    /// <summary>
    /// Empty or whitespace passes as allowed; anything else must be a host name.
    /// </summary>
    private void OnNetworkNameChanged(string text)
    {
        var refusal = OpcUaNetworkNameRefusal(text, L);
        if (refusal is not null)
        {
            _networkNameRefusal = refusal;
            // A refused name puts the draft back to the stored name.
            _draftNetworkName = ServerConfig.NetworkName;   // never carry the bad value off this field
            return;
        }

        _networkNameRefusal = null;
        // Stored trimmed, so surrounding spaces never reach the configuration.
        _draftNetworkName = text.Trim();
    }

    /// <summary>
    /// One credential law, two call sites: the keystroke's draft hint and Apply's refusal can no longer disagree
    /// about what makes a draft applicable. Draft only — the runtime re-checks it before it touches anything.
    /// </summary>
    internal static string? CredentialRefusal(ServerAuthMode mode, string username, string typedPassword,
        bool passwordStored, IStringLocalizer text)
    {
        if (mode != ServerAuthMode.UsernamePassword) return null;
        // The username is measured trimmed: "  ab  " counts as 2 and passes, while "   " counts as
        // 0 and is refused. The limit is 1 to 64.
        if (username.Trim().Length is < 1 or > UsernameMaxLength)
            return text["Server_UsernameLength", UsernameMaxLength];
        // An empty password keeps the stored one. It is refused only when nothing is on file.
        if (typedPassword.Length == 0)
            return passwordStored ? null : text["Server_PasswordMissing"].Value;
        // The password is measured untrimmed, so eight spaces pass this range check and are caught
        // by the blank check below.
        if (typedPassword.Length is < PasswordMinLength or > PasswordMaxLength)
            return text["Server_PasswordLength", PasswordMinLength, PasswordMaxLength];
        return string.IsNullOrWhiteSpace(typedPassword) ? text["Server_PasswordBlank"].Value : null;
    }

    /// <summary>Blank, on a stored credential, means keep it. One gate, so the button's state and its write agree.</summary>
    internal static string EffectivePassword(string typedPassword, string storedPassword) =>
        typedPassword.Length > 0 ? typedPassword : storedPassword;

    private async Task ApplyAsync()
    {
        // Checks run in a fixed order: page refusal, unreadable configuration, port, network name,
        // then credentials. The first refusal ends the apply, so only one reason surfaces per
        // click, and nothing is written until every check passes.
        if (Page.ConfigureEditRefused()) return;
        if (!ServerConfig.IsLoaded)
        {
            Feed.Report(L["Server_SaveDisabledUnreadable"], isError: true);
            return;
        }

        // Re-checked here too, not only on the boxes' keystrokes: the live process is where the travelled
        // settings are read, so only a check this close to it knows a change is waiting to take effect.
        var portRefusal = _draftPort == ServerConfig.Port
            ? OpcUaPortRefusal(_draftPort, PortText)
            : OpcUaPortMoveRefusal(_draftPort, WebAccess.Settings.EffectiveWebPort, Mcp.Settings.Port,
                PortProbe.IsFree(_draftPort), PortText, StationModbusServer.Configuration.Port,
                StationMqttBroker.Configuration.Port);
        // An unchanged port gets only the range check. Only a moved port is tested against the
        // web, agent, Modbus and broker ports and the host probe.
        if (portRefusal is not null)
        {
            _portRefusal = portRefusal;
            _draftPort = ServerConfig.Port;          // never apply a port that will not open
            return;
        }

        var networkNameRefusal = OpcUaNetworkNameRefusal(_draftNetworkName, L);
        if (networkNameRefusal is not null)
        {
            _networkNameRefusal = networkNameRefusal;
            _draftNetworkName = ServerConfig.NetworkName;   // never apply a name the protocol refuses
            return;
        }

        var credentialRefusal = CredentialRefusal(_draftAuthMode, _draftUsername, _draftPassword,
            PasswordStored, L);
        if (credentialRefusal is not null)
        {
            Feed.Report(credentialRefusal, isError: true);
            return;
        }

        // Blank means the stored password is written back unchanged, which matches the check that
        // let the draft through.
        var password = EffectivePassword(_draftPassword, ServerConfig.Password);
        // Both sides are trimmed and a null stored value counts as empty, so "Line A " against
        // "Line A" is not an identity change and does not force a full restart.
        var identityChanged = !string.Equals(_draftApplicationName.Trim(), (ServerConfig.ApplicationName ?? string.Empty).Trim(), StringComparison.Ordinal)
            || !string.Equals(_draftNetworkName.Trim(), (ServerConfig.NetworkName ?? string.Empty).Trim(), StringComparison.Ordinal);

        // Captured before the command runs, so the progress text, the restart branch and the
        // closing report all follow the state at click time, even if the server's state changes
        // while the command is in flight.
        var serverOn = Workspace.Enabled;
        var applied = await Page.RunOpcUaCommandAsync(serverOn
                ? L["Server_RestartingWithNewConfiguration"]
                : L["Server_Saving"],
            async () =>
            {
                // The settings are written first so that the restart that follows reads the new
                // values; reversing the order would restart on the old configuration.
                await ServerConfig.UpdateAsync(_draftPort, _draftApplicationName, _draftNetworkName,
                    _draftAuthMode, _draftUsername, password);
                // A new identity is new signing material: a listening server is STOPPED and started again, never
                // silently left serving the old identity under the new name.
                if (identityChanged)
                    await Communication.RestartAsync();
                else if (serverOn)
                    await Communication.RestartServerAsync();
            });

        // Runs before the result is checked, so a failed apply also resets every draft to the
        // stored configuration and clears the typed password.
        SyncDraft();         // a dirty flag would sit forever — drop the password draft with the rest
        // A failed command returns here without a second message.
        if (!applied) return;

        // The one affirmative result earns a confirmer on both paths; the failure already announced after
        // refreshing, so staying quiet on it is the contract.
        if (serverOn)
            Page.ReportOpcUaStart(L["Server_ConfigurationApplied", ServerConfig.Endpoint]);
        else
            Feed.Report(L["Server_ConfigurationSaved"]);
    }
}
