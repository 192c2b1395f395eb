namespace Reporting;

/// <summary>The read surface a script browses under a tag point.</summary>
internal interface ILogicTagReader
{
    object? Value { get; }

    string Status { get; }

    DateTimeOffset? SourceTimestamp { get; }
}

/// <summary>The read surface a script browses under a variable point.</summary>
internal interface ILogicVariableReader
{
    object? Value { get; }

    string? InitialValue { get; }

    string? CustomIdentifier { get; }
}

/// <summary>The read surface a script browses under an alarm point.</summary>
internal interface ILogicAlarmReader
{
    string Severity { get; }

    string? CustomIdentifier { get; }

    bool IsActive { get; }
}
