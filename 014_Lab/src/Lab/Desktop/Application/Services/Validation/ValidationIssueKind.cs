namespace Lab.Desktop.Application.Services.Validation;

/// <summary>What kind of saved object a <see cref="ValidationIssue"/> is about.</summary>
public enum ValidationIssueKind
{
    Component,
    Binding,
    Command,
    Procedure,
    Occurrence,
    Variable,
    ExpressionVariable,
    Action,
    Alarm,
    MisroutedComponent
}

/// <summary>The process editor screen a process issue is repaired on; None when it is not a process issue.</summary>
public enum ProcessRepairScreen
{
    None,
    Channels,
    Automation,
    Action,
    Procedure,
    Occurrence
}
