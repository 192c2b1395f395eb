/*
 * Combines child connection healths into one. Only Online, Partial and Offline children count, so
 * Disabled and Unknown ones neither raise nor lower the result.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// Folds a collection of child healths into one.
/// </summary>
internal static class ConnectionHealthRollup
{
	public static ConnectionHealth Of(IEnumerable<ConnectionHealth> children)
	{
		var known = children
			.Where(h => h is ConnectionHealth.Online or ConnectionHealth.Partial or ConnectionHealth.Offline)
			.ToList();

		if (known.Count == 0)
			return ConnectionHealth.Unknown;

		if (known.All(h => h == ConnectionHealth.Online))
			return ConnectionHealth.Online;

		// For example, {Online, Offline, Disabled} gives Partial, {Offline, Disabled} gives
		// Offline, and {Disabled} gives Unknown.
		bool anyActive = known.Any(h => h is ConnectionHealth.Online or ConnectionHealth.Partial);

		return anyActive ? ConnectionHealth.Partial : ConnectionHealth.Offline;
	}
}
