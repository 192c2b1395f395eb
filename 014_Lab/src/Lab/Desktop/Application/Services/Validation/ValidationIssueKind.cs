namespace Lab.Desktop.Application.Services.Validation;

<<<<<<< HEAD
/// <summary>What kind of saved object a <see cref="ValidationIssue"/> is about.</summary>
public enum ValidationIssueKind
{
    Component,
=======
/// <summary>What a validation issue is about, and so where its repair opens.</summary>
public enum ValidationIssueKind
{
    Component,
    MisroutedComponent,
>>>>>>> appcore
    Binding,
    Command,
    Procedure,
    Occurrence,
    Variable,
    ExpressionVariable,
    Action,
    Alarm,
<<<<<<< HEAD
    MisroutedComponent
}

/// <summary>The process editor screen a process issue is repaired on; None when it is not a process issue.</summary>
public enum ProcessRepairScreen
{
    None,
=======
}

/// <summary>The section of the process editor a process issue is repaired in.</summary>
public enum ProcessRepairScreen
{
    None = 0,
>>>>>>> appcore
    Channels,
    Automation,
    Action,
    Procedure,
<<<<<<< HEAD
    Occurrence
=======
    Occurrence,
>>>>>>> appcore
}
