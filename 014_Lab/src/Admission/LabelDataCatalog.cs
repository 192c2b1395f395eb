/*
 * Turns a label's field mappings into the printable text for one run. Resolve keeps the mappings'
 * order and passes each mapping to ValueOf. ValueOf reads run fields from the stored history first
 * and the live session second. Any kind it does not list goes to Criterion, which picks one
 * criterion result, and then to CriterionValue, which reads one field of it. Number and Time give
 * every numeric and time value one invariant form, independent of the machine's culture.
 */
using System.Globalization;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;

namespace Admission;

/// <summary>The value each label marker prints, read from the run its label is made for.</summary>
internal static class LabelDataCatalog
{
	/// <summary>
	/// One value per mapping, in the mappings' order. Run values come from the stored history when
	/// there is one, otherwise from the session; criterion values from the criterion the mapping
	/// names (its cycle, or the last cycle judged). A value the run does not hold prints empty.
	/// </summary>
	public static IReadOnlyList<RunLabelResolvedValue> Resolve(
		IReadOnlyList<LabelFieldMapping> mappings, ProcessActionTrigger trigger, LabelRunContext run,
		ILocalizationService? localization)
	{
		ArgumentNullException.ThrowIfNull(mappings);
		ArgumentNullException.ThrowIfNull(run);
		// Order is the mapping's zero-based position. SourceDescription is the kind name alone, or
		// the kind name, a space and the source id in hyphenated form.
		return [.. mappings.Select((mapping, index) => new RunLabelResolvedValue
		{
			Marker = mapping.Marker,
			SourceDescription = mapping.SourceId is { } sourceId ? $"{mapping.SourceKind} {sourceId:D}" : mapping.SourceKind.ToString(),
			Value = ValueOf(mapping, run, localization),
			Order = index,
		})];
	}

	private static string ValueOf(LabelFieldMapping mapping, LabelRunContext run, ILocalizationService? localization)
	{
		var history = run.History;
		var session = run.Session;
		// Without a history, both times come from the session. finishedAt stays null while the run
		// has no finish time, which empties the finish and duration values.
		var finishedAt = history?.FinishedAt ?? session.FinishedAt;
		var startedAt = history?.StartedAt ?? session.StartedAt;
		return mapping.SourceKind switch
		{
			LabelFieldSourceKind.Metadata => run.Metadata
				.FirstOrDefault(value => value.SourceMetadataFieldId == mapping.SourceId)?.Value ?? string.Empty,
			LabelFieldSourceKind.ModelName => history?.ModelName ?? run.Model?.Name ?? string.Empty,
			LabelFieldSourceKind.ModelRevision => history?.ModelRevision ?? run.Model?.Revision.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
			LabelFieldSourceKind.UnitName => history?.UnitName ?? run.Unit?.Name ?? string.Empty,
			LabelFieldSourceKind.UnitCode => history?.UnitCode ?? run.Unit?.Code ?? string.Empty,
			LabelFieldSourceKind.ProcedureName => history?.ProcedureName ?? run.Procedure?.Name ?? string.Empty,
			LabelFieldSourceKind.ProcedureCode => history?.ProcedureCode ?? run.Procedure?.Code ?? string.Empty,
			LabelFieldSourceKind.RunId => session.Id.ToString("D"),
			LabelFieldSourceKind.RunStartedAt => Time(startedAt, mapping.ValueFormat),
			LabelFieldSourceKind.RunFinishedAt => finishedAt is { } finished ? Time(finished, mapping.ValueFormat) : string.Empty,
			LabelFieldSourceKind.RunDuration => finishedAt is { } end
				? Number((end - startedAt).TotalSeconds, mapping.DecimalPlaces)
				: string.Empty,
			LabelFieldSourceKind.RunState => (history?.TerminalState ?? session.State).ToString(),
			LabelFieldSourceKind.RunVerdict => (history?.Verdict ?? session.Verdict).ToString(),
			LabelFieldSourceKind.RunTerminationReason => history?.TerminationReason.ToString() ?? string.Empty,
			_ when Criterion(mapping, run) is { } criterion => CriterionValue(mapping, criterion),
			_ => string.Empty,
		};
	}

	/// <summary>The criterion result a mapping names: the cycle it asks for, else the last one judged.</summary>
	private static RunCriterionResult? Criterion(LabelFieldMapping mapping, LabelRunContext run)
	{
		// Results are matched on the mapping's source id. A mapping that names a cycle takes the
		// first result for that cycle. Otherwise it takes the result with the highest cycle index,
		// so results for cycles 0, 2 and 1 yield cycle 2. With no match the result is null.
		var results = run.Criteria.Where(result => result.SourceCriterionId == mapping.SourceId);
		return mapping.SourceCycleIndex is { } cycle
			? results.FirstOrDefault(result => result.CycleIndex == cycle)
			: results.OrderBy(result => result.CycleIndex).LastOrDefault();
	}

	/// <summary>
	/// Kinds with no criterion field listed here print empty.
	/// </summary>
	private static string CriterionValue(LabelFieldMapping mapping, RunCriterionResult criterion) => mapping.SourceKind switch
	{
		LabelFieldSourceKind.CriterionName => criterion.CriterionName,
		LabelFieldSourceKind.CriterionChannel => criterion.ChannelName,
		LabelFieldSourceKind.CriterionLimits => criterion.Limits,
		LabelFieldSourceKind.CriterionSeverity => criterion.Severity.ToString(),
		LabelFieldSourceKind.CriterionOutcome => criterion.Outcome.ToString(),
		LabelFieldSourceKind.CriterionError => criterion.Error ?? string.Empty,
		LabelFieldSourceKind.CriterionWindowStartedAt => criterion.WindowStartedAt is { } started ? Time(started, mapping.ValueFormat) : string.Empty,
		LabelFieldSourceKind.CriterionClosedAt => Time(criterion.ClosedAt, mapping.ValueFormat),
		LabelFieldSourceKind.CriterionSamplesEvaluated => criterion.SamplesEvaluated.ToString(CultureInfo.InvariantCulture),
		LabelFieldSourceKind.CriterionSamplesOut => criterion.SamplesOut.ToString(CultureInfo.InvariantCulture),
		LabelFieldSourceKind.CriterionSamplesUnavailable => criterion.SamplesUnavailable.ToString(CultureInfo.InvariantCulture),
		LabelFieldSourceKind.CriterionSamplesInvalid => criterion.SamplesInvalid.ToString(CultureInfo.InvariantCulture),
		LabelFieldSourceKind.CriterionAffectedChannels => string.Join(", ", criterion.AffectedChannelNames),
		LabelFieldSourceKind.CriterionWorstExcursion => criterion.WorstExcursion is { } worst ? Number(worst, mapping.DecimalPlaces) : string.Empty,
		_ => string.Empty,
	};

	/// <summary>Printed as recorded: invariant, ungrouped, at the mapping's decimal places when it sets them.</summary>
	private static string Number(double value, int? decimalPlaces) =>
		decimalPlaces is { } places
			? value.ToString("F" + Math.Clamp(places, 0, 15).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)
			: value.ToString("0.######", CultureInfo.InvariantCulture);

	/// <summary>A local date for <see cref="LabelValueFormat.LocalDate"/>, otherwise the round-trip timestamp.</summary>
	private static string Time(DateTimeOffset value, LabelValueFormat format) =>
		format == LabelValueFormat.LocalDate
			? value.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
			: value.ToString("o", CultureInfo.InvariantCulture);
}
