namespace Lab.Desktop.Application.Services.Process;

/// <summary>Why an occurrence condition expression is refused or failed.</summary>
public enum OccurrenceConditionErrorReason
{
    Required,
    SyntaxError,
    NotSingleExpression,
    ComputedChannelReference,
    ChannelPropertyMissing,
    ChannelsNamespaceMisused,
    DynamicGlobalScope,
    ChannelIdentifierRepeated,
    UnknownChannel,
    NotPrepared,
    NotBoolean,
    EvaluationFailed,
}
