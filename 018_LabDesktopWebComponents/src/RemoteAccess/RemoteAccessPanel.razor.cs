using Lab.Desktop.Application.Presentation.RemoteAccess;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Connector;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Net;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using SettingsStrings = Lab.Desktop.Application.Resources.SettingsStrings;
using SettingsText = Lab.Desktop.Web.Resources.SettingsStrings;

namespace Lab.Desktop.Web.Components.RemoteAccess;

/// <summary>The Remote card's body. <b>One</b> address, <b>one</b> QR — per
/// machine, clients included — with the settings beneath, and the deployment
/// notices below those. The page's roster and its actions are each their own
/// component; this panel arranges the card and supplies the rest.</summary>
public partial class RemoteAccessPanel : ObservingComponent
{
	[Inject] private IStringLocalizer<RemoteAccessStrings> L { get; set; } = null!;
	[Inject] private IStringLocalizer<SettingsStrings> SettingsLayerText { get; set; } = null!;
	[Inject] private IStringLocalizer<SettingsText> PortText { get; set; } = null!;
	[Inject] private IWebAccessSettingsService WebAccess { get; set; } = null!;
	[Inject] private WebHostOptions HostOptions { get; set; } = null!;
	[Inject] private IMcpSettingsService Mcp { get; set; } = null!;
	[Inject] private IServerConfiguration ServerConfig { get; set; } = null!;
	[Inject] private IModbusServerService StationModbusServer { get; set; } = null!;
	[Inject] private IStationBrokerService StationMqttBroker { get; set; } = null!;
	[Inject] private IListenPortProbe PortProbe { get; set; } = null!;
	[Inject] private IStationFirewallManager Firewall { get; set; } = null!;
	[Inject] private WebCommandGate Gate { get; set; } = null!;
	[Inject] private IActionFeed Feed { get; set; } = null!;
	[Parameter, EditorRequired] public Pages.RemoteAccess Page { get; set; } = default!;
	private RemoteAccessNode Node => Page.Node;

	protected override void OnInitialized()
	{
		Observe(h => WebAccess.Changed += h, h => WebAccess.Changed -= h);
		Observe(h => Gate.Changed += h, h => Gate.Changed -= h);
	}

	/// <summary>
	/// Fields lock either for lack of permission or because launch arguments fixed the binding; the
	/// launch reason is shown first when both apply.
	/// </summary>
	private bool FieldsHeld => !Page.CanConfigureRemoteAccess || Node.Binding.FixedByLaunch;

	private string FieldsHeldReason => Node.Binding.FixedByLaunch
		? L["Demo_FixedByLaunch"].Value
		: Page.ConfigurePermissionReason;

	/// <summary>
	/// Changes are refused in more cases than the fields are locked: a situation reason disables
	/// editing while the values stay readable.
	/// </summary>
	private bool ChangesRefused => FieldsHeld || Page.RemoteAccessSituationReason is not null;
	private string FaceplateClass => OpcUaServerPanel.HealthDot(Node.Health) switch
	{
		StateDot.DotState.Success => "cn-faceplate is-online",
		StateDot.DotState.Caution => "cn-faceplate is-degraded",
		StateDot.DotState.Critical => "cn-faceplate is-offline",
		_ => "cn-faceplate is-idle",
	};

	private string? RemoteAccessError => HostOptions.RemoteAccessError is { } key
		? SettingsLayerText[key].Value
		: null;

	private StationWebAddress? _reach;
	/// <summary>
	/// Computed once and cached for the panel's lifetime; a later change to HostOptions is not
	/// reflected until the panel is created again.
	/// </summary>
	private StationWebAddress Reach => _reach ??= StationWebAddress.Of(HostOptions);

	/// <summary>
	/// Empty while the listener is down, which sends the Serving case in the markup to the
	/// no-network message instead of a QR.
	/// </summary>
	private string RemoteUrl => Reach.Listening ? Reach.NetworkUrl ?? string.Empty : string.Empty;
	/// <summary>
	/// The address is shown while off only when it is real: if the listener is up, RemoteUrl
	/// already covers it, and an illustrative address is never offered as one to pair with.
	/// </summary>
	private string AddressWhileOff => Reach.Listening || Reach.Illustrative
		? string.Empty
		: Reach.NetworkUrl ?? string.Empty;
	private byte[] RemoteQr => _qr.For(RemoteUrl);
	private byte[] QrWhileOff => _qr.For(AddressWhileOff);
	private readonly StationQrCode _qr = new();

	private RenderFragment LocalLine => __builder =>
	{
		__builder.OpenElement(0, "div");
		__builder.AddAttribute(1, "class", "field-description");
		__builder.AddAttribute(2, "style", "margin-top:var(--space-3)");
		__builder.OpenComponent<LocalAddressLine>(3);
		__builder.AddComponentParameter(4, nameof(LocalAddressLine.Sentence), LocalLineText);
		__builder.AddComponentParameter(5, nameof(LocalAddressLine.Url), Reach.LocalUrl);
		__builder.AddComponentParameter(6, nameof(LocalAddressLine.Opens), Gate.IsLocal);
		__builder.CloseComponent();
		__builder.CloseElement();
	};

	private string LocalLineText => Gate.IsLocal
		? L["Remote_LocalLine"].Value
		: L["Remote_LocalLineElsewhere"].Value;

	/// <summary>HTTPS is the one setting that is plain in the released host and
	/// changes the address a client pairs with, so it waits for the same
	/// consent as a port move — never a surprise restart.</summary>
	private Task OnRequireTlsChanged(bool value)
	{
		// A refusal here leaves the switch as it was; the setting changes only through the consent
		// path below.
		if (Page.RemoteAccessRefused())
		{
			return Task.CompletedTask;
		}
		// Port and remote-enabled are read before the dialog opens and passed as the values that
		// will hold after the restart; only TLS changes.
		var current = WebAccess.Settings;
		return Page.AskBeforeRemoteRestartAsync(
			value ? L["Remote_RestartOnHttps"] : L["Remote_RestartOnHttp"],
			() => WebAccess.UpdateAsync(requireTls: value),
			current.EffectiveWebPort, value, current.RemoteEnabled);
	}

	private string PortFieldText => _portDraft
		?? WebAccess.Settings.EffectiveWebPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
	private string? _portDraft;

	/// <summary>Why the shared listen pool will not take <paramref name="port"/>,
	/// or <see langword="null"/>. Every other server on the host must hold a
	/// distinct port from it <i>before Save</i>. An out-of-range entry reports as
	/// a range problem; a port <i>already bound by another process on this
	/// machine</i> is the live <paramref name="isFree"/> question the caller
	/// resolves. Pure, so the rule is pinned by unit test without a render tree
	/// or a socket.</summary>
	internal static string? PortRefusal(int port, int agentPort, int opcUaPort, bool isFree,
		IStringLocalizer text, int? modbusPort = null, int? brokerPort = null) =>
		port < 1 || port > 65535
			? StationPortRefusal.Range(text)
			: StationPortRefusal.Of(port, null, agentPort, opcUaPort, isFree, text,
				modbusPort, brokerPort);

	private async Task CommitPortAsync(string value)
	{
		// An unreadable entry or the port already in effect is not a move: the draft and any
		// refusal are dropped, so the field shows the saved port again and no restart is asked
		// for.
		if (!StationPortRefusal.TryReadNumber(value, out var port)
			|| port == WebAccess.Settings.EffectiveWebPort)
		{
			_portDraft = null;
			_portRefusal = null;
			await InvokeAsync(StateHasChanged);
			return;
		}
		// Refused in the field, with the reason in place — a move that cannot
		// take effect never reaches the consent dialog.
		var refusal = PortRefusal(port, Mcp.Settings.Port, ServerConfig.Port, PortProbe.IsFree(port), PortText,
			StationModbusServer.Configuration.Port, StationMqttBroker.Configuration.Port);
		if (refusal is not null)
		{
			_portDraft = null;
			_portRefusal = refusal;
			await InvokeAsync(StateHasChanged);
			return;
		}
		if (Page.RemoteAccessRefused())
		{
			_portDraft = null;
			_portRefusal = null;
			await InvokeAsync(StateHasChanged);
			return;
		}
		// The draft is kept while the consent dialog is open, so the field keeps showing the typed
		// port until ClearDrafts runs after the dialog.
		_portDraft = value;
		_portRefusal = null;
		await Page.AskBeforeRemoteRestartAsync(
			L["Remote_RestartOnPortMove", port.ToString(System.Globalization.CultureInfo.InvariantCulture)],
			() => WebAccess.UpdateAsync(webPort: port),
			port, WebAccess.Settings.RequireTls, WebAccess.Settings.RemoteEnabled,
			settled: ClearDrafts);
	}

	private string? _portRefusal;

	private string HostNamesFieldText => _hostNamesDraft ?? WebAccess.Settings.DeclaredHostNames;
	private string? _hostNamesDraft;

	private async Task CommitHostNamesAsync(string value)
	{
		// Comparison is on the normalized form, so an entry that differs only in what Normalize
		// changes counts as no change and asks for no restart.
		var declared = HostNameDeclaration.Normalize(value);
		if (string.Equals(declared, WebAccess.Settings.DeclaredHostNames, StringComparison.Ordinal))
		{
			_hostNamesDraft = null;
			_hostNamesRefusal = null;
			await InvokeAsync(StateHasChanged);
			return;
		}
		// Refused in the field, with the reason — a name the host cannot serve
		// never reaches the consent dialog any more than a port the host cannot
		// take does.
		var refused = HostNameDeclaration.FirstRefused(value);
		if (refused is not null)
		{
			_hostNamesDraft = null;
			_hostNamesRefusal = L["Remote_NameNotAHostName", refused];
			await InvokeAsync(StateHasChanged);
			return;
		}
		if (Page.RemoteAccessRefused())
		{
			_hostNamesDraft = null;
			_hostNamesRefusal = null;
			await InvokeAsync(StateHasChanged);
			return;
		}
		_hostNamesDraft = value;
		_hostNamesRefusal = null;
		// An empty declaration gets its own restart message, because clearing every name is a
		// different change from replacing them.
		await Page.AskBeforeRemoteRestartAsync(
			declared.Length == 0 ? L["Remote_RestartOnNamesCleared"] : L["Remote_RestartOnNames"],
			() => WebAccess.UpdateAsync(declaredHostNames: declared),
			WebAccess.Settings.EffectiveWebPort, WebAccess.Settings.RequireTls, WebAccess.Settings.RemoteEnabled,
			settled: ClearDrafts);
	}

	private string? _hostNamesRefusal;

	/// <summary>Ends the draft Escape reverts to: the restart was declined, or
	/// the settings changed under the edit from elsewhere — the new value shows
	/// again only because the draft is gone.</summary>
	private void ClearDrafts()
	{
		_portDraft = null;
		_hostNamesDraft = null;
		// Not awaited: this runs as the dialog's after-callback, and the re-render is only queued.
		InvokeAsync(StateHasChanged);
	}

	// ── Firewall ──
	// One rule, for the host's HTTP listener, shown here beside Remote access.

	private FirewallRuleState _firewallState;
	private bool _firewallBusy;

	/// <summary>Read once per panel, so the firewall is not asked on every
	/// render.</summary>
	private bool _firewallRead;

	private StateDot.DotState FirewallDot => _firewallState switch
	{
		FirewallRuleState.Allowed => StateDot.DotState.Success,
		FirewallRuleState.NotConfigured => StateDot.DotState.Caution,
		_ => StateDot.DotState.Neutral,
	};

	private string FirewallStatusText => _firewallState switch
	{
		FirewallRuleState.Allowed => L["RemoteFirewall_Allowed", HostOptions.Port].Value,
		FirewallRuleState.NotConfigured => L["RemoteFirewall_NotConfigured", HostOptions.Port].Value,
		FirewallRuleState.Unsupported => L["RemoteFirewall_Unsupported"].Value,
		_ => L["RemoteFirewall_Unknown"].Value,
	};

	/// <summary>
	/// The action appears only for a rule known to be NotConfigured; Unknown and Unsupported offer nothing
	/// to press.
	/// </summary>
	private bool ShowFirewallAction => _firewallState == FirewallRuleState.NotConfigured;

	private string? FirewallActionTooltip
	{
		get
		{
			// Only a session on the workstation itself may open the firewall; a remote client sees
			// the reason instead of a working button.
			if (!Gate.IsLocal)
			{
				return L["RemoteFirewall_StationOnly"];
			}
			if (Page.ConfigureSituationReason is { } reason)
			{
				return reason;
			}
			return _firewallBusy ? L["RemoteFirewall_Applying"].Value : null;
		}
	}

	private bool FirewallActionDisabled => FirewallActionTooltip is not null;

	protected override void OnParametersSet()
	{
		base.OnParametersSet();
		// The flag is set before the fire-and-forget read starts, so parameter updates while it is
		// pending never start a second firewall query.
		if (!_firewallRead)
		{
			_firewallRead = true;
			_ = RefreshFirewallStateAsync();
		}
	}

	/// <summary>A failing read is "Unknown", not a broken page.</summary>
	private async Task RefreshFirewallStateAsync()
	{
		try
		{
			// Any exception, including a platform without the firewall, leaves the state Unknown
			// and the page still renders.
			_firewallState = await Firewall.GetStateAsync(StationFirewallRule.Dashboard, HostOptions.Port);
		}
		catch
		{
			_firewallState = FirewallRuleState.Unknown;
		}
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>The machine-policy rule is not work the operator asked for, so
	/// the button says what it will change and the click is the one consent.</summary>
	private async Task AllowThroughFirewallAsync()
	{
		// The permission check comes before the tooltip check so an unpermitted click is refused
		// by the page, not just reported.
		if (Page.ConfigureEditRefused())
		{
			return;
		}
		if (FirewallActionTooltip is { } reason)
		{
			Feed.Report(reason, true);
			return;
		}
		// The port is captured once, so the requesting, applied and failed messages all name the
		// port the rule was asked for.
		var port = HostOptions.Port;
		// Busy is set before the first render so the tooltip turns into Applying and the button
		// disables against a second click while the request runs.
		_firewallBusy = true;
		Feed.Report(L["RemoteFirewall_Requesting", port].Value);
		await InvokeAsync(StateHasChanged);
		try
		{
			_firewallState = await Firewall.AllowAsync(StationFirewallRule.Dashboard, port);
			if (_firewallState == FirewallRuleState.Allowed)
			{
				Feed.Report(L["RemoteFirewall_Applied", port].Value);
			}
			else
			{
				// The allow returned but no rule is in force: said, not left
				// as an Applied message over a row that says otherwise.
				Feed.Report(FirewallStatusText, true);
			}
		}
		catch (Exception e)
		{
			// Fail safe: a failure renders Unknown.
			_firewallState = FirewallRuleState.Unknown;
			Feed.Report(L["RemoteFirewall_Failed", e.Message].Value, true);
		}
		finally
		{
			// Cleared in finally so the button comes back whether the allow succeeded, returned
			// another state, or threw.
			_firewallBusy = false;
			await InvokeAsync(StateHasChanged);
		}
	}
}
