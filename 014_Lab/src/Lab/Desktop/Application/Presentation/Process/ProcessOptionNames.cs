/*
 * Turns each settings-panel enumeration value into its localized label by picking a string-table
 * key and reading it through the supplied IStringLocalizer. Every method has the same shape: it
 * rejects a null localizer before anything else, then maps the value to a key, with a fallback key
 * for values the mapping does not name. Two-valued enumerations are tested against one member
 * only, so every other value, even an undefined number, takes the second key. ForAbort reuses the
 * CriterionSeverity overload, so an abort criterion and a plain severity read the same words. No
 * state is shared, so calls may come in any order.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>The names the settings panel's enumerations are shown under. A value's enum name is the wrong word - a key the string tables do not carry and a constant language - so every enumeration carries its names in the string tables, and this is the one place those names are read.</summary>
public static class ProcessOptionNames
{
    /// <summary>
    /// Only Always is tested, so every other mode, including an undefined numeric value, reads as
    /// the during-procedure label.
    /// </summary>
    public static string For(OccurrenceArmedMode mode, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return (string)text[mode == OccurrenceArmedMode.Always ? "Option_ArmedAlways" : "Option_ArmedDuringProcedure"];
    }

    /// <summary>
    /// An unnamed role falls back to the read-only label, the same text ReadOnly itself shows.
    /// </summary>
    public static string For(ChannelRole role, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return (string)text[role switch
        {
            ChannelRole.ReadOnly => "Option_RoleReadOnly",
            ChannelRole.WriteOnly => "Option_RoleWriteOnly",
            ChannelRole.ReadWrite => "Option_RoleReadWrite",
            _ => "Option_RoleReadOnly"
        }];
    }

    /// <summary>
    /// Run and any anchor value the switch does not name both show the whole-run label.
    /// </summary>
    public static string For(EvaluationAnchorKind anchor, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return (string)text[anchor switch
        {
            EvaluationAnchorKind.Run => "Option_AnchorWholeRun",
            EvaluationAnchorKind.TimeWindow => "Option_AnchorTimeWindow",
            EvaluationAnchorKind.Segment => "Option_AnchorSegment",
            _ => "Option_AnchorWholeRun"
        }];
    }

    /// <summary>
    /// Only Point is tested; every other mode shows the whole-window label.
    /// </summary>
    public static string For(CriterionMode mode, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return (string)text[mode == CriterionMode.Point ? "Option_CriterionOnePoint" : "Option_CriterionWholeWindow"];
    }

    /// <summary>
    /// An unnamed severity falls back to the critical label. The role, anchor, segment, mode and
    /// format overloads fall back to their first arm instead, so fallbacks here are not uniform.
    /// </summary>
    public static string For(CriterionSeverity severity, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return (string)text[severity switch
        {
            CriterionSeverity.Minor => "Option_SeverityMinor",
            CriterionSeverity.Major => "Option_SeverityMajor",
            CriterionSeverity.Critical => "Option_SeverityCritical",
            _ => "Option_SeverityCritical"
        }];
    }

    /// <summary>
    /// Step and any unnamed segment kind share the step label.
    /// </summary>
    public static string For(SegmentKind kind, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return (string)text[kind switch
        {
            SegmentKind.Step => "Option_SegmentStep",
            SegmentKind.Ramp => "Option_SegmentRamp",
            SegmentKind.Soak => "Option_SegmentSoak",
            _ => "Option_SegmentStep"
        }];
    }

    /// <summary>
    /// Only SendAndGoOn is tested; any other value shows the wait label.
    /// </summary>
    public static string For(SegmentTimeCounting counting, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return (string)text[counting == SegmentTimeCounting.SendAndGoOn ? "Option_TimeCountingSend" : "Option_TimeCountingWait"];
    }

    /// <summary>
    /// Any kind other than Temporal shows the instant label.
    /// </summary>
    public static string For(RecipeKind kind, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return (string)text[kind == RecipeKind.Temporal ? "Option_RecipeTemporal" : "Option_RecipeInstant"];
    }

    /// <summary>
    /// The parameter is nullable. Null and any value outside Hold, Continue and Abort share the
    /// from-recipe key rather than the label of one of the three actions.
    /// </summary>
    public static string For(RecipeFailureAction? action, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return (string)text[action switch
        {
            RecipeFailureAction.Hold => "Option_FailureHold",
            RecipeFailureAction.Continue => "Option_FailureContinue",
            RecipeFailureAction.Abort => "Option_FailureAbort",
            _ => "Option_FailureFromRecipe"
        }];
    }

    /// <summary>
    /// An unnamed mode falls back to the instant label.
    /// </summary>
    public static string For(ProcessMode mode, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return (string)text[mode switch
        {
            ProcessMode.Instant => "Option_ModeInstant",
            ProcessMode.Temporal => "Option_ModeTemporal",
            ProcessMode.Controlled => "Option_ModeControlled",
            _ => "Option_ModeInstant"
        }];
    }

    /// <summary>
    /// An unnamed command falls back to the abort label, the last arm rather than the first.
    /// </summary>
    public static string For(ProcessRunCommand command, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return (string)text[command switch
        {
            ProcessRunCommand.Start => "Option_CommandStart",
            ProcessRunCommand.Hold => "Option_CommandHold",
            ProcessRunCommand.Resume => "Option_CommandResume",
            ProcessRunCommand.Stop => "Option_CommandStop",
            ProcessRunCommand.Abort => "Option_CommandAbort",
            _ => "Option_CommandAbort"
        }];
    }

    /// <summary>
    /// An unnamed return kind shows the command-result label.
    /// </summary>
    public static string For(UnitAutomationReturnKind kind, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return (string)text[kind switch
        {
            UnitAutomationReturnKind.Ready => "Option_ReturnReady",
            UnitAutomationReturnKind.Active => "Option_ReturnActive",
            UnitAutomationReturnKind.SelectedCode => "Option_ReturnSelectedCode",
            UnitAutomationReturnKind.CommandResult => "Option_ReturnCommandResult",
            _ => "Option_ReturnCommandResult"
        }];
    }

    /// <summary>
    /// A null severity is what shows the never label. Any value goes through the CriterionSeverity
    /// overload, so it takes that overload's labels and its critical fallback; for example, Major
    /// reads as the major label, never as "never".
    /// </summary>
    public static string ForAbort(CriterionSeverity? severity, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return severity is { } value ? For(value, text) : (string)text["Option_AbortNever"];
    }

    /// <summary>An occurrence's own gravity, for the list that shows the timeline - not an abort criterion's, which has the 'never' none of it has.</summary>
    public static string For(OccurrenceSeverity severity, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // An unnamed occurrence severity falls back to the critical label.
        return (string)text[severity switch
        {
            OccurrenceSeverity.Info => "Option_OccurrenceInfo",
            OccurrenceSeverity.Warning => "Option_OccurrenceWarning",
            OccurrenceSeverity.Critical => "Option_OccurrenceCritical",
            _ => "Option_OccurrenceCritical"
        }];
    }

    /// <summary>
    /// Only RelativeToSetpoint is tested; every other kind shows the fixed-band label.
    /// </summary>
    public static string For(CriterionLimitKind kind, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return (string)text[kind == CriterionLimitKind.RelativeToSetpoint ? "Option_LimitAroundSetpoint" : "Option_LimitFixedBand"];
    }

    /// <summary>
    /// Default and any format the switch does not name both show the as-recorded label.
    /// </summary>
    public static string For(LabelValueFormat format, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return (string)text[format switch
        {
            LabelValueFormat.Default => "Option_FormatAsRecorded",
            LabelValueFormat.LocalDate => "Option_FormatLocalDate",
            LabelValueFormat.LocalTime => "Option_FormatLocalTime",
            LabelValueFormat.LocalDateTime => "Option_FormatLocalDateTime",
            LabelValueFormat.Iso8601 => "Option_FormatIso8601",
            _ => "Option_FormatAsRecorded"
        }];
    }
}
