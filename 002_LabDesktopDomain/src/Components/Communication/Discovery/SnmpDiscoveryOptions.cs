using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>
/// <see cref="DeviceDiscoveryOptions"/> for the SNMP protocol plugin. When <paramref name="Host"/> is
/// provided, the options preview the SNMP walk for an entered endpoint, optionally enriched by a
/// configured device; otherwise the named <paramref name="DeviceId"/> supplies the endpoint.
/// </summary>
/// <param name="Host">The agent's IP address or host name, or <see langword="null"/> to use the named device's endpoint.</param>
/// <param name="Port">The agent's UDP port.</param>
/// <param name="Version">The SNMP version to use.</param>
/// <param name="Community">
/// The v2c community string, in the clear. It is sensitive, so <see cref="ToString"/> only reports
/// whether one is set. <see langword="null"/> falls back to the named device's stored community.
/// </param>
/// <param name="DeviceId">A configured device whose settings supply any value the request did not provide.</param>
/// <param name="Subtrees">The standard-MIB subtrees to walk.</param>
/// <param name="ExtraSubtree">
/// An operator-entered extra OID subtree to walk beside the standard MIBs, e.g. for vendor MIBs.
/// Null or blank means no extra subtree.
/// </param>
public sealed record SnmpDiscoveryOptions(
	string? Host,
	int Port = 161,
	SnmpVersion Version = SnmpVersion.V2c,
	string? Community = null,
	Guid? DeviceId = null,
	SnmpSubtrees Subtrees = SnmpDiscoveryOptions.DefaultSubtrees,
	string? ExtraSubtree = null) : DeviceDiscoveryOptions
{
	/// <summary>
	/// A const, because a default parameter value must be a compile-time constant. That is why the
	/// primary constructor can use it.
	/// </summary>
	public const SnmpSubtrees DefaultSubtrees =
		SnmpSubtrees.System |
		SnmpSubtrees.Interfaces |
		SnmpSubtrees.Ups |
		SnmpSubtrees.Sensors;
	/// <summary>
	/// Public consts are copied into the assemblies that reference them, so a changed value reaches
	/// those callers only after they are rebuilt.
	/// </summary>
	public const int MaximumPoints = 2000;
	public const int MaximumWalkSeconds = 60;

	/// <summary>
	/// Replaces the record's generated ToString, which would print Community in the clear. A
	/// parameter added to the record appears in the text form only if it is added here too. An
	/// empty community reports HasCommunity = False, the same as null.
	/// </summary>
	public override string ToString() =>
		$"SnmpDiscoveryOptions {{ Host = {Host ?? "(device)"}, Port = {Port}, Version = {Version}, " +
		$"DeviceId = {DeviceId?.ToString() ?? "(none)"}, Subtrees = {Subtrees}, " +
		$"ExtraSubtree = {ExtraSubtree ?? "(none)"}, HasCommunity = {!string.IsNullOrEmpty(Community)} }}";
}
