using System.ComponentModel.DataAnnotations.Schema;

namespace Lab.Desktop.Domain.Features.Settings;

/// <summary>
/// The singleton row that opens the Server's web front to Clients on OTHER computers
/// (LabManager's "Web remoto") and names the TLS port those Clients use.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why a singleton row, not per-User.</b> This is the station's own disposition — one
/// switch and one port for every operator's machine — not a preference any one User
/// holds; the same reasoning as <see cref="ApiServerSettings"/>.
/// </para>
/// <para>
/// <b>Both switches default off.</b> Until an operator has chosen otherwise,
/// <see cref="RemoteEnabled"/> keeps the Server's main surface reachable only from THIS
/// computer; <see cref="RequireTls"/> restricts remote access to HTTPS once set.
/// </para>
/// <para>
/// <b>Why no password or token.</b> Access is already gated at the application layer by
/// the user/password login the Server serves; TLS protects the path, the gate still
/// protects the app.
/// </para>
/// </remarks>
public sealed class WebAccessSettings
{
  /// <summary>
  /// The TLS port the Server serves on absent a station override.
  /// </summary>
  public const int DefaultWebPort = 18760;

  /// <summary>The one valid <see cref="Id"/>.</summary>
  public const int SingletonId = 1;

  /// <summary>Always <see cref="SingletonId"/>.</summary>
  public int Id { get; set; } = SingletonId;

  /// <summary>Gets or sets a value indicating whether the Server's main surface also listens on the network, not just loopback.</summary>
  public bool RemoteEnabled { get; set; }

  /// <summary>The port actually in force: <see cref="WebPort"/>, or <see cref="DefaultWebPort"/> when the stored value is not a valid port.</summary>
  [NotMapped]
  public int EffectiveWebPort => WebPort is > 0 and <= 65535 ? WebPort : DefaultWebPort;

  /// <summary>
  /// Gets or sets the stored TLS port, <see cref="DefaultWebPort"/> for a new row; see
  /// <see cref="EffectiveWebPort"/> for the port in force.
  /// </summary>
  public int WebPort { get; set; } = DefaultWebPort;

  /// <summary>Gets or sets a value indicating whether remote access is restricted to HTTPS.</summary>
  public bool RequireTls { get; set; }

  /// <summary>
  /// Empty by default; the shown code never reads or parses this value.
  /// </summary>
  public string DeclaredHostNames { get; set; } = string.Empty;
}
