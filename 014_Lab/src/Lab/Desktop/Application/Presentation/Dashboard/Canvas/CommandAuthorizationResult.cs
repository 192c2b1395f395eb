/*
 * Reports whether a command address may be written and, when refused, why.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>The operating-host authorization result for a command address.</summary>
internal readonly record struct CommandAuthorizationResult(bool Allowed, string DenialReason)
{
	public static CommandAuthorizationResult Permit { get; } = new(true, string.Empty);
	/// <summary>
	/// Refuses with an empty reason; ApplyAuthorization then shows the Command_NoGate text instead.
	/// </summary>
	public static CommandAuthorizationResult Unavailable { get; } = new(false, string.Empty);
	public static CommandAuthorizationResult Deny(string reason) => new(false, reason);
}
