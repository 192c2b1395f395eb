using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>The operator's words for a refused build-stage operation, in the Procedure catalogue — concept arguments (ApplicationDataType, ProcessRunCommand, OccurrenceConditionError) are localised, all other arguments pass as they are.</summary>
public static class ProcedureRefusalText
{
    /// <summary>The refusal rendered through <paramref name="text"/> (Procedure resources), each concept argument localised, each other argument left as the operator's own data.</summary>
    public static string For(ProcedureRefusal refusal, IStringLocalizer text, IStringLocalizer vocabulary)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(vocabulary);

        // Only the three concept types are turned into words; any other argument, including the
        // operator's own names and numbers, is formatted by the localizer as it stands.
        var arguments = refusal.Arguments.Select<object, object>(argument => argument switch
        {
            ApplicationDataType value => Shell.ValueCategoryNames.Lowercase(value, vocabulary),
            ProcessRunCommand command => ProcessOptionNames.For(command, text),
            OccurrenceConditionError condition => OccurrenceConditionErrorText.For(condition, text),
            _ => argument,
        }).ToArray();

        // The resource key comes from the refusal reason, so each reason needs a matching Refusal_
        // entry in the Procedure resources.
        return text[$"Refusal_{refusal.Reason}", arguments];
    }

    /// <summary>The operator's words for the IProcedureRefusal the exception or its base exception carries, or null where neither carries one.</summary>
    public static string? Of(System.Exception exception, IStringLocalizer text, IStringLocalizer vocabulary)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // The exception itself is checked first, so a refusal on an outer exception takes
        // precedence over one on its innermost base exception.
        return (exception as IProcedureRefusal ?? exception.GetBaseException() as IProcedureRefusal) is { } refusal ? For(refusal.Refusal, text, vocabulary) : null;
    }
}
