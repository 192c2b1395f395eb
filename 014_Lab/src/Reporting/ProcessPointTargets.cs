namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The target of the <c>Process.&lt;model&gt;.&lt;unit&gt;.Commands.&lt;command&gt;</c> point: a run command
/// a button issues on the unit through the run console.
/// </summary>
public sealed record ProcessCommandTarget(Guid UnitId, ProcessRunCommand Command);

/// <summary>The target of a unit's <c>Commands.Comment</c> point: text written there becomes a run comment.</summary>
public sealed record ProcessCommentTarget(Guid UnitId);

/// <summary>The target of a staged metadata field under a unit's <c>Next</c> node: text written there is staged for the next run.</summary>
public sealed record ProcessStagedFieldTarget(Guid UnitId, string FieldName);
