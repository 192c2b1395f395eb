/*
 * Turns a validation issue into an editor address focused on its target: component issues open the
 * owner's page in edit mode, binding, command, procedure and occurrence issues open the process
 * editor with a section taken from the issue's screen, and every other kind opens the logic
 * editor.
 */
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Application.Services.Validation;

/// <summary>Где промах должен быть показан: владельца и ту часть его редактора, что за него отвечает.</summary>
public static class ValidationDestination
{
    public static string For(ValidationIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);

        return issue.Kind switch
        {
            ValidationIssueKind.Component => EditorFocus.On($"/d/{issue.OwnerId:D}?edit=true", issue.TargetId),
            ValidationIssueKind.Binding or ValidationIssueKind.Command
                or ValidationIssueKind.Procedure or ValidationIssueKind.Occurrence
                => EditorFocus.On("/process", issue.TargetId, Section(issue.Screen)),
            _ => EditorFocus.On("/logic", issue.TargetId),
        };
    }

    /// <summary>
    /// Any screen without a named section here, None included, gives null as the section.
    /// </summary>
    private static string? Section(ProcessRepairScreen screen) => screen switch
    {
        ProcessRepairScreen.Channels => "channels",
        ProcessRepairScreen.Automation => "automation",
        ProcessRepairScreen.Action => "action",
        ProcessRepairScreen.Procedure => "procedure",
        ProcessRepairScreen.Occurrence => "occurrence",
        _ => null,
    };
}
