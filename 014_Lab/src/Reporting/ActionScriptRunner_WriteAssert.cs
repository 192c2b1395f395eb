using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Reporting;

internal sealed partial class ActionScriptRunner
{
    private static string TagName(Tag tag) => tag.Alias ?? tag.Name;

    /// <summary>
    /// The deadline in milliseconds a script passed as <c>WriteAndWait</c>'s second argument, or null when it
    /// passed none.
    /// </summary>
    private static int? ParseTimeout(ActionContext scope, object? argument) => argument switch
    {
        null => null,
        double number when double.IsFinite(number) && number >= 0 => (int)Math.Min(number, int.MaxValue),
        int number when number >= 0 => number,
        long number when number >= 0 => (int)Math.Min(number, int.MaxValue),
        _ => throw new ScriptFailureException(scope.Text["Script_WriteAndWaitTimeout"])
    };

    /// <summary>Whether the script goes on after a failed write; true when it passed nothing.</summary>
    private static bool ParseIsContinue(ActionContext scope, object? argument) => argument switch
    {
        null => true,
        bool isContinue => isContinue,
        _ => throw new ScriptFailureException(scope.Text["Script_WriteAndWaitContinue"])
    };
}
