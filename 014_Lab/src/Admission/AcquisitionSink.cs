using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Admission;

/// <summary>
/// A frozen label plan for one trigger: trimmed copies of the model, procedure and unit (identifying
/// fields only) and the label actions prepared from the configuration at freeze time.
/// </summary>
internal sealed record AcquisitionSink(
	ProcessModel Model,
	Procedure Procedure,
	Unit Unit,
	ProcessActionTrigger Trigger,
	IReadOnlyList<PlannedPrint> Actions);

/// <summary>
/// One prepared label action: copied command and template, the unit's printer queue, and the
/// reason the template could not be prepared, if any.
/// </summary>
internal sealed record PlannedPrint(
	ProcessActionCommand Command,
	string ActionName,
	LabelTemplate? Template,
	string? PrinterQueueName,
	string? PreparationError);
