/*
 * Turns flat, JSON-friendly MCP tool arguments into station changes and replies.
 * SnmpDiscoveryArguments checks the arguments for one SNMP scan and either fills the
 * SnmpDiscoveryOptions or returns an error reply. The two broker tool types share
 * StationBrokerMcp.SummaryAsync: the configure tool applies port, sign-in and enabled changes in
 * that order, turns the broker's refusals into error replies, and then returns the same summary
 * the status tool returns. The summary reads the broker service and looks up the station's own
 * MQTT entry through a repository scoped to each call. StationDeviceConfigTools finds a remote
 * access device and a dashboard by id or name, edits a detached copy, saves it through the device
 * service and describes the result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.StationDevices;
using Lab.Desktop.Domain.Features.StationDevices.Abstractions;
using Lab.Desktop.Domain.Repository;


namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// The one-shot scan of an SNMP agent: <c>SnmpDiscoveryOptions</c> built from the tool's
/// flat, JSON-friendly arguments.
/// </summary>
internal static class SnmpDiscoveryArguments
{
	/// <summary>
	/// <paramref name="options"/> holds the scan (or null and an error result); <paramref name="configured"/> is
	/// the station's devices, so a name reference can resolve to one. At most one of <paramref name="target"/>
	/// and <paramref name="snmpDevice"/> may be given.
	/// </summary>
	public static object? TryBuild(
		string? target,
		int? port,
		string? snmpVersion,
		string? snmpCommunity,
		string? snmpDevice,
		string? snmpSubtrees,
		string? snmpSubtree,
		IReadOnlyList<Device> configured,
		out SnmpDiscoveryOptions? options)
	{
		// configured is required even when snmpDevice is absent. options is cleared first, so
		// every error return leaves it null, and callers tell success from failure by a null
		// return value.
		ArgumentNullException.ThrowIfNull(configured);
		options = null;

		// The subtrees to walk, by their standard names. No argument walks everything; an empty list disables
		// them, which leaves snmpSubtree to walk instead; an unknown name refuses rather than being dropped.
		var subtrees = SnmpSubtrees.System;
		// With snmpSubtrees omitted, the System default is kept. Given a string, the parsed flags
		// replace it, so "Interfaces,Ups" walks only those two. An empty string yields no tokens
		// and parses to None, which is allowed here only if snmpSubtree supplies an OID.
		if (snmpSubtrees != null && !TryParseSubtrees(snmpSubtrees, out subtrees))
			return McpToolSupport.Error(
				$"'{snmpSubtrees}' is not a list of standard SNMP subtrees.",
				"Pass a comma-separated list of System, Interfaces, Ups, Sensors and HostResources, or '' for none (then snmpSubtree is required).");

		// A blank snmpSubtree counts as omitted. A non-blank one is trimmed before CheckSubtree,
		// and any fault other than None refuses it.
		var subtree = string.IsNullOrWhiteSpace(snmpSubtree) ? null : snmpSubtree.Trim();
		if (subtree != null && SnmpOid.CheckSubtree(subtree) is not SnmpOidFault.None)
			return McpToolSupport.Error($"'{snmpSubtree}' is not an OID to walk.",
				"Pass dotted numbers or a built-in name, e.g. enterprises.318 or 1.3.6.1.4.1.318.");

		// This is reached, for example, with snmpSubtrees "" and snmpSubtree omitted or blank.
		if (subtrees is SnmpSubtrees.None && subtree is null)
			return McpToolSupport.Error(
				"The scan has nothing to walk.",
				"Pass at least one standard subtree in snmpSubtrees, or an OID in snmpSubtree.");

		// A whitespace-only snmpDevice counts as omitted, and the call falls through to the target
		// path.
		if (!string.IsNullOrWhiteSpace(snmpDevice))
		{
			// Any one of the four address arguments refuses the call, so a device scan never mixes
			// in values from the call.
			if (target is not null || port is not null || snmpVersion is not null || snmpCommunity is not null)
				return McpToolSupport.Error(
					"A scan of a configured device takes its address, version and credentials from the device.",
					"Pass snmpDevice alone, or omit it and pass target, snmpVersion and snmpCommunity.");

			// Case-insensitive, like the run-time tools, which resolve a unit by name the same way.
			var device = configured.FirstOrDefault(candidate =>
				candidate.DriverKind == DriverKind.Snmp &&
				string.Equals(candidate.Name, snmpDevice.Trim(), StringComparison.OrdinalIgnoreCase));
			// The match also requires DriverKind.Snmp, so a device of another driver with the same
			// name is not found.
			if (device is null)
				return McpToolSupport.Error(
					$"No Snmp device is named '{snmpDevice}'.",
					"Call connector_browse to list the Snmp devices, or scan an address with target and snmpCommunity.");

			// A configured device supplies its own address, version and credentials, so Host and
			// Community stay null and Port and Version here are only placeholders for the
			// record; DeviceId is what selects the agent.
			options = new SnmpDiscoveryOptions(
				Host: null,
				Port: 161,
				Version: SnmpVersion.V2c,
				Community: null,
				DeviceId: device.Id,
				Subtrees: subtrees,
				ExtraSubtree: subtree);
			// A null return with options set is the success signal.
			return null;
		}

		// A whitespace-only target is refused like a missing one. A valid target is trimmed below
		// but is not split here, so "host:port" reaches Host as given.
		if (string.IsNullOrWhiteSpace(target))
			return McpToolSupport.Error(
				"An Snmp scan needs an agent.",
				"Pass target (the agent's host, or host:port) with snmpCommunity, or snmpDevice " +
				"(a configured Snmp device, the only way to scan an SNMPv3 agent).");

		// The version defaults to V2c when omitted. An unparsable name refuses the call, and a
		// parsed V3 is refused next, so only V1 and V2c reach the options.
		var snmpVersionValue = SnmpVersion.V2c;
		if (snmpVersion != null && !SnmpEndpoint.TryParseVersion(snmpVersion, out snmpVersionValue))
			return McpToolSupport.Error($"Unknown SNMP version '{snmpVersion}'.", "Pass V1 or V2c.");
		if (snmpVersionValue == SnmpVersion.V3)
			return McpToolSupport.Error(
				"An SNMPv3 agent is scanned through a configured device, which holds its user and passwords.",
				"Create the device with device_upsert (snmpVersion V3, username, password, snmpPrivacyPassword), then scan it with snmpDevice.");
		// Only null or "" is refused. A community made of spaces passes and is used untrimmed.
		if (string.IsNullOrEmpty(snmpCommunity))
			return McpToolSupport.Error(
				"An SNMPv1 or SNMPv2c scan needs the community the agent answers to.",
				"Pass snmpCommunity; it is used for this scan and not stored.");
		// A null port does not match the relational pattern and becomes 161 below. For example, 0
		// or 70000 is refused and 162 is kept.
		if (port is < 1 or > 65535)
			return McpToolSupport.Error($"port {port} is out of range.",
				"Pass the agent's UDP port, 1-65535; default 161.");

		options = new SnmpDiscoveryOptions(
			Host: target.Trim(),
			Port: port ?? 161,
			Version: snmpVersionValue,
			Community: snmpCommunity,
			Subtrees: subtrees,
			ExtraSubtree: subtree);
		return null;
	}

	/// <summary>
	/// Each comma-separated token is trimmed and matched ignoring case, and the flags are OR-ed, so
	/// duplicates are harmless. Enum.TryParse also accepts numeric tokens, so IsDefined rejects a
	/// number with no named value. An explicit "None" is refused as well.
	/// </summary>
	private static bool TryParseSubtrees(string text, out SnmpSubtrees subtrees)
	{
		subtrees = SnmpSubtrees.None;
		foreach (var token in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			if (!Enum.TryParse(token, ignoreCase: true, out SnmpSubtrees one) ||
				one is SnmpSubtrees.None || !Enum.IsDefined(one))
				return false;
			subtrees |= one;
		}
		return true;
	}
}

/// <summary>The station's own MQTT broker: the Connector node several MQTT devices share to send their messages here.</summary>
[McpServerToolType]
public sealed class StationBrokerConfigTools
{
	private readonly IStationBrokerService _broker;
	private readonly IServiceScopeFactory _scopes;

	/// <summary>
	/// The scope factory is taken from HostServiceScopes and is used later to create a scope for
	/// each summary's repository read.
	/// </summary>
	public StationBrokerConfigTools(IStationBrokerService broker, HostServiceScopes scopes)
	{
		_broker = broker;
		_scopes = scopes.ScopeFactory;
	}

	[McpServerTool(Name = "station_broker_configure", Destructive = false, Idempotent = true, OpenWorld = false), Description(
		"Turns the station's OWN MQTT broker on or off, moves its port, or changes how devices sign in. " +
		"It is not one of the brokers the station reads (those are mqtt_broker_upsert). " +
		"Turned on, it listens on every address of this computer while the runtime runs, without TLS, takes at most 100 devices at once, and the MQTT driver gains the broker entry 'This station' " +
		"(127.0.0.1 on this port, with its credential), through which the station reads the devices that publish here once they are added under it (device_discover on that broker, or device_upsert); turned off, it closes its port and drops every device, and the entry stays with its devices, disconnected. " +
		"authentication Anonymous lets any device connect; UsernamePassword asks every device for the one username and password, and needs both stored (pass them in the same call when switching). A change of the sign-in drops the connected devices it no longer admits. " +
		"A port the web server, agent access, the OPC UA server or the Modbus server is set to, and a port another program holds, are refused. Windows Firewall is never changed: for other machines to connect, the operator allows inbound TCP on the port. " +
		"Order applied: port, sign-in, then enabled.")]
	public async Task<object?> StationBrokerConfigure(
		[Description("true turns the broker on, false turns it off. Omit to leave it as it is.")]
		bool? enabled = null,
		[Description("TCP port, 1 to 65535 (1883 is the MQTT standard without TLS). Omit to keep the current one.")]
		int? port = null,
		[Description("Anonymous or UsernamePassword. Omit to keep the current one.")]
		string? authentication = null,
		[Description("The one username devices sign in with, at most 128 characters. Empty string clears it (only while Anonymous). Omit to keep it.")]
		string? username = null,
		[Description("The password paired with username, at most 128 characters; protected at rest and never echoed back. Empty string clears it (only while Anonymous). Omit to keep it.")]
		string? password = null,
		CancellationToken cancellationToken = default)
	{
		// Only omitted arguments count here. An empty username or password is a change, because it
		// asks to clear the stored value.
		if (enabled is null && port is null && authentication is null && username is null && password is null)
			return McpToolSupport.Error("Nothing to change.", "Pass enabled, port, authentication, username, password or several.");

		// When authentication is omitted, mode stays null. A name that does not parse as a
		// StationBrokerAuthMode returns failure as the reply.
		if (!McpToolSupport.TryParseOptional<StationBrokerAuthMode>(authentication, out var mode, out var failure))
			return failure;

		try
		{
			// The steps are awaited in turn, so a refusal in an earlier step throws before the
			// later steps are called.
			if (port is { } value)
				await _broker.SetPortAsync(value, cancellationToken).ConfigureAwait(false);
			// Any of mode, username or password triggers one SetSignInAsync call, with omitted
			// values passed as null. This is why switching to UsernamePassword can carry the
			// credentials in the same call.
			if (mode is not null || username is not null || password is not null)
				await _broker.SetSignInAsync(mode, username, password, cancellationToken).ConfigureAwait(false);
			if (enabled is { } on)
				await _broker.SetEnabledAsync(on, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception) when (Refusal(exception) is { } error)
		{
			return error;
		}

		// Configuration is read after the calls, so the log line shows the resulting state rather
		// than the arguments.
		var configuration = _broker.Configuration;
		AppLog.For(LogSource.App).Information(
			"MCP station_broker_configure: MQTT broker {State:l} on port {Port}, {Authentication:l}",
			configuration.Enabled ? "on" : "off", configuration.Port, configuration.AuthMode.ToString());

		// The reply is the same summary that station_broker_status returns.
		return await StationBrokerMcp.SummaryAsync(_broker, _scopes, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// The message for a change it refuses, or null when it is another failure.
	/// </summary>
	private static object? Refusal(Exception exception) => exception switch
	{
		StationBrokerRefusalException { Refusal: { } refusal } => McpToolSupport.Error(
			exception.Message,
			refusal.Reason switch
			{
				StationBrokerRefusalReason.PortOutOfRange => "Pass a port from 1 to 65535.",
				StationBrokerRefusalReason.CredentialsRequired => "Pass username and password in the same call as authentication=UsernamePassword.",
				StationBrokerRefusalReason.UsernameRequired or StationBrokerRefusalReason.PasswordRequired => "Switch to authentication=Anonymous first, or pass a new value instead of an empty one.",
				StationBrokerRefusalReason.UsernameTooLong or StationBrokerRefusalReason.PasswordTooLong => "Pass a shorter value.",
				_ => "Pick another port.",
			}),
		Lab.Desktop.Domain.Features.Configuration.EngineeringLockedException locked => McpToolSupport.Error(
			locked.Message,
			"Finish every active Unit run, then retry the configuration change."),
		Lab.Desktop.Domain.Features.Configuration.StationReadOnlyException readOnly => McpToolSupport.Error(
			readOnly.Message,
			"Restart the complete runtime to make changes."),
		_ => null,
	};
}

/// <summary>Reads the station's MQTT broker.</summary>
[McpServerToolType]
public sealed class StationBrokerTools
{
	private readonly IStationBrokerService _broker;
	private readonly IServiceScopeFactory _scopes;

	public StationBrokerTools(IStationBrokerService broker, HostServiceScopes scopes)
	{
		_broker = broker;
		_scopes = scopes.ScopeFactory;
	}

	[McpServerTool(Name = "station_broker_status", ReadOnly = true, Idempotent = true, OpenWorld = false), Description(
		"Reports the station's OWN MQTT broker: the Connector node (under Servers) that MQTT devices on the " +
		"network publish to when they have no broker of their own. It is not one of the brokers the station reads " +
		"(those are mqtt_broker_list / mqtt_broker_upsert). enabled says whether it is " +
		"turned on (every station starts with it off); port is its TCP port (1883 by default; no TLS); status is " +
		"Off, Listening, PortInUse (another program holds the port), Failed (failure carries the system's words) or " +
		"RuntimeStopped. authentication is Anonymous (any device connects) or UsernamePassword (one username and " +
		"password for every device; the password is never returned, hasPassword says whether one is stored). clients " +
		"lists the devices connected now (client id, address, since when), at most maximumClients at once. Retained " +
		"messages are kept in memory only, until the station restarts. thisStationEntry is the MQTT driver's broker " +
		"entry 'This station' (127.0.0.1 on the broker's port, with its credential) through which the station reads " +
		"the devices that publish here: created the first time the broker is turned on, following its port and " +
		"sign-in, kept while it is on; null when there is none. Change the broker with station_broker_configure.")]
	public Task<object?> StationBrokerStatus(CancellationToken cancellationToken = default)
		=> StationBrokerMcp.SummaryAsync(_broker, _scopes, cancellationToken);
}

/// <summary>The station's own MQTT broker, read to a summary; shared by its reader and its writer.</summary>
internal static class StationBrokerMcp
{
	public static async Task<object?> SummaryAsync(IStationBrokerService broker, IServiceScopeFactory scopes, CancellationToken cancellationToken)
	{
		// Configuration and the client list are each read once. clientCount and clients therefore
		// come from the same list.
		var configuration = broker.Configuration;
		var clients = broker.Clients;
		return new
		{
			enabled = configuration.Enabled,
			port = configuration.Port,
			status = broker.Status.ToString(),
			failure = broker.Failure,
			// The mode, the username, whether a password is stored, and whether it is stored empty.
			secure = false,
			authentication = configuration.AuthMode.ToString(),
			username = configuration.Username,
			hasPassword = !string.IsNullOrEmpty(configuration.Password),
			passwordEmpty = configuration.Password is { Length: 0 },
			maximumClients = 100,
			retainedMessages = "memory",
			clientCount = clients.Count,
			clients = clients
				.Select(client => new { clientId = client.ClientId, address = client.Address, connectedAt = client.ConnectedAt.ToString("O") })
				.ToArray(),
			thisStationEntry = await EntryAsync(scopes, configuration.Port, cancellationToken).ConfigureAwait(false),
		};
	}

	/// <summary>
	/// The driver's broker entry the station created for itself (<see cref="StationBroker"/>), or null
	/// when there is none.
	/// </summary>
	private static async Task<object?> EntryAsync(IServiceScopeFactory scopes, int port, CancellationToken cancellationToken)
	{
		// Scoped per call.
		await using var scope = scopes.CreateAsyncScope();
		// Without a registered IConfigRepository, the entry is reported as null instead of failing
		// the whole summary.
		if (scope.ServiceProvider.GetService<IConfigRepository>() is not { } config)
			return null;
		// The entry is looked up by the fixed StationBroker.ThisStationEntryId, never by name. A
		// missing entry gives null.
		if (await config.GetMqttBrokerAsync(StationBroker.ThisStationEntryId, cancellationToken).ConfigureAwait(false) is not { } entry)
			return null;

		// The port comes from the broker configuration passed in, not from the stored entry.
		return new
		{
			id = entry.Id,
			name = entry.Name,
			enabled = entry.Enabled,
			host = entry.Host,
			// The port the broker uses in this launch, a declared one too, which the runtime reads the entry's devices on.
			port,
			deviceCount = entry.Devices.Count,
		};
	}
}

/// <summary>
/// The station's configured remote access devices: how configurator surfaces read and change them.
/// </summary>
[McpServerToolType]
public sealed class StationDeviceConfigTools
{
	private readonly IStationDeviceService _devices;
	private readonly ConnectedBrowsers _browsers;
	/// <summary>
	/// The users, dashboards and mutation gate are optional. Without users, the reply gets an empty
	/// user list and a role lookup that finds nothing. Without the gate, the lock check is skipped.
	/// </summary>
	private readonly ILocalUserService? _users;
	private readonly IDashboardService? _dashboards;
	private readonly Services.Configuration.ConfigurationMutationGate? _configurationMutations;

	public StationDeviceConfigTools(
		IStationDeviceService devices,
		ConnectedBrowsers browsers,
		ILocalUserService? users = null,
		IDashboardService? dashboards = null,
		Services.Configuration.ConfigurationMutationGate? configurationMutations = null)
	{
		_devices = devices;
		_browsers = browsers;
		_users = users;
		_dashboards = dashboards;
		_configurationMutations = configurationMutations;
	}

	[McpServerTool(Name = "remote_access_device_update", Destructive = false, Idempotent = true, OpenWorld = false), Description(
		"Changes a configured device of remote access (see remote_access_devices): " +
		"its name, the screen it opens on, whether it stays locked there, the minutes untouched after which it goes back to its start screen and its fixed user, and whether it is view only. " +
		"Omit a field to leave it as it is. A device is locked only on a start screen, so locked=true needs one and clearing the start screen also unlocks it. " +
		"Who the device signs in as is not changed here: choosing a fixed user takes a person with Manage local users on the station's screen. A device whose browser is open applies the change at once.")]
	public async Task<object?> RemoteAccessDeviceUpdate(
		[Description("The device, by id or by its exact name.")]
		string device,
		[Description("New name. Omit to keep it.")]
		string? name = null,
		[Description("The screen it opens on, by dashboard id or exact name; an empty string clears it, so it opens as any browser does. Omit to keep it.")]
		string? startScreen = null,
		[Description("true locks it on its start screen, false unlocks it. Omit to keep it.")]
		bool? locked = null,
		[Description("Minutes untouched before it goes back, 1 to 1440; 0 means never. Omit to keep it.")]
		int? idleMinutes = null,
		[Description("true makes it view only, false lets it command again. Omit to keep it.")]
		bool? viewOnly = null,
		CancellationToken cancellationToken = default)
	{
		// A missing gate counts as unlocked.
		if (_configurationMutations?.IsEngineeringLocked ?? false)
			return McpToolSupport.Error(
				"Configuration is locked while a Unit is running.",
				"Wait until no Unit is running, then call the tool again.");

		var target = Resolve(device);
		if (target is null)
			return McpToolSupport.Error(
				$"No configured device is called or has the id '{device}'.",
				"Call remote_access_devices for the configured devices.");

		// Every screen is read once: it names a chosen start screen, and says whether an id kept is still real.
		var screens = await StationDeviceMcp.ScreensAsync(_dashboards, cancellationToken).ConfigureAwait(false);

		// Changes go to a detached copy, and fields whose arguments are omitted keep their values.
		// The stored device changes only through SaveAsync below.
		var changed = target.CreateDetachedCopy();
		if (name is not null)
			changed.Name = name;
		if (startScreen is not null)
		{
			// A whitespace-only startScreen clears the screen and also unlocks. Because locked is
			// applied afterwards, locked=true in the same call sets Locked again, and SaveAsync
			// then decides whether to accept it.
			if (startScreen.Trim().Length == 0)
			{
				changed.StartScreenId = null;
				changed.Locked = false;
			}
			else if (ResolveScreen(screens, startScreen) is { } screen)
			{
				changed.StartScreenId = screen.Id;
			}
			else
			{
				return McpToolSupport.Error(
					$"No dashboard is called or has the id '{startScreen}'.",
					"Call dashboard_list for the station's dashboards, or pass an empty string to clear the start screen.");
			}
		}
		if (locked is { } stays)
			changed.Locked = stays;
		if (idleMinutes is { } minutes)
		{
			// 0 is accepted without the rule and stored as null, meaning never. Any other value
			// must pass IsIdleMinutes, so 30 is kept and 2000 is refused if the rule caps it at
			// 1440 as described.
			if (minutes != 0 && !StationDeviceRules.IsIdleMinutes(minutes))
				return McpToolSupport.Error(
					$"{minutes} is not an idle time.",
					"Pass 1 to 1440 minutes, or 0 for never.");
			changed.IdleMinutes = minutes == 0 ? null : minutes;
		}
		if (viewOnly is { } view)
			changed.ViewOnly = view;

		StationDevice saved;
		try
		{
			// SaveAsync returns the stored device, and the reply describes that value rather than
			// the local copy.
			saved = await _devices.SaveAsync(changed, cancellationToken).ConfigureAwait(false);
		}
		catch (StationDeviceException refusal)
		{
			// Only StationDeviceException becomes an error reply. Other exceptions are not caught.
			return McpToolSupport.Error(refusal.Message, "Change the arguments and call the tool again.");
		}

		AppLog.For(LogSource.App).Information("MCP remote_access_device_update: device {Device} updated", saved.Name);

		// The sign-in users and the screens let the reply name a fixed user and say when one no longer exists.
		var users = _users?.Users ?? [];
		// Without a user service, every role lookup returns null.
		Func<Guid, LocalRole?> findRole = _users is null ? _ => null : _users.FindRole;
		// The existence check runs against the screens read before the save. A start screen id
		// that is not among them reads as no longer existing.
		return StationDeviceMcp.Describe(saved, _devices, _browsers, users, findRole, screens, id => screens.Any(screen => screen.Id == id));
	}

	/// <summary>The configured device a reference names, by id or by its exact name; a missing name is null.</summary>
	private StationDevice? Resolve(string? reference)
	{
		// Null or whitespace finds nothing, so the caller replies with its not-found error.
		if (string.IsNullOrWhiteSpace(reference))
			return null;
		var text = reference.Trim();
		// A GUID, and a name that is not one.
		return Guid.TryParse(text, out var id)
			? _devices.Find(id)
			: _devices.Devices.FirstOrDefault(device => string.Equals(device.Name, text, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>The dashboard a reference names, by id or by its exact name; a missing one is null.</summary>
	private static Lab.Desktop.Domain.Features.Dashboard.Definitions.DashboardDefinition? ResolveScreen(
		IReadOnlyList<Lab.Desktop.Domain.Features.Dashboard.Definitions.DashboardDefinition> screens,
		string? reference)
	{
		// The only caller passes a startScreen it has already checked is not blank, so the
		// null-forgiving operator holds. As with devices, a GUID is matched only by id and any
		// other text by name ignoring case.
		var text = reference!.Trim();
		return Guid.TryParse(text, out var id)
			? screens.FirstOrDefault(screen => screen.Id == id)
			: screens.FirstOrDefault(screen => string.Equals(screen.Name, text, StringComparison.OrdinalIgnoreCase));
	}
}
