using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;

namespace Admission;

/// <summary>What a label reads from a run: the session, its stored history, identity and recorded values.</summary>
internal sealed record LabelRunContext(
	DaqSession Session,
	DaqHistory? History,
	ProcessModel? Model,
	Procedure? Procedure,
	Unit? Unit,
	IReadOnlyList<RunMetadataValue> Metadata,
	IReadOnlyList<RunCriterionResult> Criteria);
