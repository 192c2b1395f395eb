namespace Lab.Desktop.Application.Services.Validation;

/// <summary>What a validation issue is about, and so where its repair opens.</summary>
public enum ValidationIssueKind
{
    Component,
    MisroutedComponent,
    Binding,
    Command,
    Procedure,
    Occurrence,
    Variable,
    ExpressionVariable,
    Action,
    Alarm,
}

/// <summary>The section of the process editor a process issue is repaired in.</summary>
public enum ProcessRepairScreen
{
    None = 0,
    Channels,
    Automation,
    Action,
    Procedure,
    Occurrence,
}
