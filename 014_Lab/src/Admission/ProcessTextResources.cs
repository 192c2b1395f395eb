using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Admission;

/// <summary>Runs a query against the station's printing system with the refusal the console shows.</summary>
internal static class ProcessTextResources
{
	/// <summary>
	/// Runs the query. A refusal of its own passes through; any other failure of the printing
	/// system is logged and becomes the typed refusal that the raw printer is unavailable.
	/// </summary>
	public static async Task<IReadOnlyList<string>> Run(
		Func<CancellationToken, Task<IReadOnlyList<string>>> query,
		IStringLocalizer<ProcessStrings> text,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(query);
		ArgumentNullException.ThrowIfNull(text);
		try
		{
			return await query(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is not (OperationCanceledException or ProcessConfigurationException))
		{
			AppLog.For(LogSource.Process).Warning(exception, "The installed printer queues could not be listed");
			throw new ProcessConfigurationException(ProcedureRefusal.For(ProcedureRefusalReason.RawPrinterUnavailable));
		}
	}
}
