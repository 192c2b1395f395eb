/*
 * Turns a refusal (a reason plus an ordered list of loose values) into a canonical English
 * sentence. For builds the record from a params array, and ToString is the only consumer of the
 * values. ToString copies Arguments into an array, fetches the reason's template from Sentence and
 * fills it with string.Format under the invariant culture. Sentence is a pure lookup with no state
 * of its own, so refusals can be rendered in any order and any number of times. A reason without a
 * template renders as its own enum name.
 */
using System.Globalization;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

/// <summary>
/// A self-describing refusal: which primitive reason applies, and the structured values it
/// carries. The primitive itself stays resource-free.
/// </summary>
/// <remarks>
/// Carrying the arguments here, rather than only a rendered sentence, is what lets a caller
/// translate the refusal itself: it looks <see cref="Reason"/> up in its own string table and
/// prints <see cref="Arguments"/> into the placeholders the language orders differently — so a
/// verb may land in any position, which a rendered sentence could not say.
/// </remarks>
/// <param name="Reason">Which refusal applies.</param>
/// <param name="Arguments">
/// The values the message names — a target, a count, a name — in the order the canonical
/// English sentence places them. A translation must keep that order.
/// </param>
public sealed record ProcedureRefusal(
    ProcedureRefusalReason Reason,
    IReadOnlyList<object> Arguments)
{
    /// <summary>A refusal built from loose values.</summary>
    public static ProcedureRefusal For(ProcedureRefusalReason reason, params object[] arguments)
        => new(reason, arguments);

    /// <summary>
    /// The canonical English sentence for the refusal, with its values filled in.
    /// </summary>
    /// <remarks>
    /// English and terse. Several reasons carry values the sentence types verbatim, and those
    /// enter through "{0}" placeholders. A caller with its own string table looks the reason up
    /// and prints the same values, instead of using this sentence.
    /// </remarks>
    public override string ToString()
    {
        // string.Format's params parameter is object[], while Arguments is only an
        // IReadOnlyList<object>. Passing the list directly would bind it as one single argument,
        // so {0} would print the list's type name and {1} would throw. The identity Select plus
        // ToArray produces a new object[] whose elements line up with the placeholders. For
        // example, Arguments (12000, 10000) becomes a two-element array feeding {0} and {1}. If
        // Arguments was constructed as null, Select throws ArgumentNullException here.
        var arguments = Arguments
            .Select(argument => argument)
            .ToArray();

        // The invariant culture keeps the sentence the same on every machine. A double 1500.5
        // prints as "1500.5" even where the local culture would write "1500,5". Placeholders index
        // into the array: a template with {1} and only one argument throws FormatException, while
        // surplus arguments are ignored. For example, RecipeProfileLongerThanWindow with (12000,
        // 10000) yields "The recipe profile (12000 ms) is longer than the temporal window (10000
        // ms).", and NothingToRun ignores whatever it is given.
        return string.Format(
            CultureInfo.InvariantCulture,
            Sentence(Reason),
            arguments);
    }

    /// <summary>
    /// Returns a composite-format template rather than a finished sentence, so braces in it are
    /// format syntax. LabelMarkerBadEnd writes "}}}}" so that formatting emits the two literal
    /// closing braces "}}". A template whose placeholder count exceeds the values a caller passes
    /// for that reason fails only at format time, not here.
    /// </summary>
    private static string Sentence(ProcedureRefusalReason reason)
    {
        // Each reason maps to one fixed template, and the numbered placeholders record the order
        // in which a translation receives the values. For example, ModelQuantityWithoutSource
        // expects the quantity first and the model second. The discard arm returns
        // reason.ToString(), which is the member name, or the number for a value outside the
        // defined members. That text contains no braces, so formatting returns it unchanged
        // whatever the arguments are. A reason added without an arm therefore still renders, just
        // as its bare identifier.
        return reason switch
        {
            ProcedureRefusalReason.ProductiveOutputModeUnsupported =>
                "Procedure '{0}' has an unsupported productive-output mode.",
            ProcedureRefusalReason.ProductiveOutputCycleNeedsTemporalMode =>
                "Procedure '{0}' can count completed cycles only in Temporal mode.",
            ProcedureRefusalReason.ProductiveOutputQuantityNotPositive =>
                "Procedure '{0}' needs a positive finite productive-output quantity.",
            ProcedureRefusalReason.ProductiveOutputCountMustBeOnePerCompletion =>
                "The count-based productive output of procedure '{0}' must contribute exactly one unit per completion.",
            ProcedureRefusalReason.ProductiveOutputUnitMissing =>
                "Procedure '{0}' needs a productive-output unit.",
            ProcedureRefusalReason.ReferenceRateTimeUnitUnsupported =>
                "Procedure '{0}' has an unsupported reference-rate time unit.",
            ProcedureRefusalReason.ReferenceOutputRateNotPositive =>
                "Procedure '{0}' reference output rate must be positive and finite, or left empty.",

            ProcedureRefusalReason.EvaluationWithoutDatalog =>
                "An evaluation judges over recorded rows. This procedure carries one but no datalog.",
            ProcedureRefusalReason.OccurrenceWithoutDatalog =>
                "Occurrence '{0}' watches recorded samples. This procedure arms it but has no datalog.",

            ProcedureRefusalReason.NothingToRun =>
                "Nothing to run: this procedure references neither a datalog nor a recipe.",
            ProcedureRefusalReason.InstantModeNeedsInstantRecipe =>
                "Instant mode needs an instant recipe (or none). A temporal profile has no single tick.",
            ProcedureRefusalReason.ControlledModeNeedsInstantRecipe =>
                "Controlled mode needs an instant recipe (or none). Setpoints apply at Start, safe-state at Stop.",
            ProcedureRefusalReason.TemporalModeNeedsDuration =>
                "Temporal mode needs a duration. Set one.",
            ProcedureRefusalReason.TemporalModeNeedsTemporalRecipe =>
                "Temporal mode needs a temporal recipe (or none). An instant set has no timeline.",
            ProcedureRefusalReason.RecipeProfileLongerThanWindow =>
                "The recipe profile ({0} ms) is longer than the temporal window ({1} ms).",
            ProcedureRefusalReason.RecipeValueMissing =>
                "{0} has no value to write. Type one.",
            ProcedureRefusalReason.RecipeValueDoesNotFitChannel =>
                "'{0}' does not fit {1}, which is written as {2}.",

            ProcedureRefusalReason.OccurrenceConditionInvalid =>
                "Occurrence '{0}' is invalid: {1}",
            ProcedureRefusalReason.OccurrenceWatchesUnrecordedChannel =>
                "Occurrence '{0}' watches '{1}', which this procedure's datalog does not record.",

            ProcedureRefusalReason.ModelDuplicateProcedureIdentities =>
                "Model '{0}' contains duplicate Procedure identities.",
            ProcedureRefusalReason.ModelProductivityPeriodUnitUnsupported =>
                "Model '{0}' has an unsupported unit for its rolling productivity period.",
            ProcedureRefusalReason.ModelProductivityPeriodNotPositive =>
                "Model '{0}' needs a positive rolling productivity period.",
            ProcedureRefusalReason.ModelProductivityPeriodTooLong =>
                "Model '{0}' has a rolling productivity period that is too long.",
            ProcedureRefusalReason.ModelQuantityWithoutName =>
                "Model '{0}' has a quantity without a name.",
            ProcedureRefusalReason.ModelQuantityNameRepeated =>
                "Model '{0}' has more than one quantity named '{1}'.",
            ProcedureRefusalReason.ModelQuantityWithoutSource =>
                "Quantity '{0}' on model '{1}' needs at least one Procedure output.",

            ProcedureRefusalReason.UnitProductivityPeriodUnitUnsupported =>
                "Unit '{0}' has an unsupported unit for its rolling productivity period.",
            ProcedureRefusalReason.UnitProductivityPeriodNotPositive =>
                "Unit '{0}' needs a positive rolling productivity period.",
            ProcedureRefusalReason.UnitProductivityPeriodTooLong =>
                "Unit '{0}' has a rolling productivity period that is too long.",
            ProcedureRefusalReason.UnitQuantityWithoutName =>
                "Unit '{0}' has a quantity without a name.",
            ProcedureRefusalReason.UnitQuantityNameRepeated =>
                "Unit '{0}' has more than one quantity named '{1}'.",
            ProcedureRefusalReason.UnitQuantityWithoutSource =>
                "Quantity '{0}' on unit '{1}' needs at least one Procedure output.",

            ProcedureRefusalReason.QuantityRepeatsProcedure =>
                "Quantity '{0}' selects the same Procedure more than once.",
            ProcedureRefusalReason.QuantityProcedureOutsideModel =>
                "Quantity '{0}' references a Procedure outside this model.",
            ProcedureRefusalReason.QuantityProcedureNotProductive =>
                "Quantity '{0}' references Procedure '{1}', whose production output is disabled.",
            ProcedureRefusalReason.QuantitySumsIncompatibleUnits =>
                "Quantity '{0}' cannot sum incompatible units '{1}' and '{2}'.",

            ProcedureRefusalReason.ModelDefaultInterlockSourceInvalid =>
                "The default interlock source of model '{0}' points at both a Tag and a Variable, or carries an empty identity.",

            ProcedureRefusalReason.UnitInterlockSourceInvalid =>
                "The interlock source of unit '{0}' points at both a Tag and a Variable, or carries an empty identity.",

            ProcedureRefusalReason.ChannelBindingPointsAtTwoSources =>
                "The binding of channel '{0}' points at both a Tag and a Variable. Pick one.",

            ProcedureRefusalReason.ChannelNumberRepeated =>
                "Channel number {0} is used by more than one channel. Numbers must be unique on the model.",
            ProcedureRefusalReason.ChannelOccurrenceReferenceRepeated =>
                "More than one channel maps to occurrence reference 'Channels.{0}'.",

            ProcedureRefusalReason.SequentialCounterDigitsOutOfRange =>
                "Sequential metadata '{0}' needs between {1} and {2} counter digits.",
            ProcedureRefusalReason.SequentialInitialValueOutOfRange =>
                "Sequential metadata '{0}' has an initial value outside 0–{1}.",
            ProcedureRefusalReason.SequentialCounterPartCountInvalid =>
                "Sequential metadata '{0}' must contain exactly one counter part.",
            ProcedureRefusalReason.SequentialYearDigitsInvalid =>
                "Sequential metadata '{0}' has a Year part that must use two or four digits.",
            ProcedureRefusalReason.SequentialCounterScopeUnresolved =>
                "Sequential metadata '{0}' cannot resolve its counter scope.",
            ProcedureRefusalReason.SequentialCounterDigitsBelowNextValue =>
                "Counter digits for '{0}' cannot represent its current next value {1}. Adjust Next before reducing the digit count.",
            ProcedureRefusalReason.MetadataFieldNoLongerSequential =>
                "Metadata field '{0}' is no longer sequential.",
            ProcedureRefusalReason.MetadataCounterNextValueOutOfRange =>
                "Next value for '{0}' must be between 0 and {1}.",
            ProcedureRefusalReason.MetadataCounterStateMissing =>
                "The sequential metadata counter state no longer exists.",
            ProcedureRefusalReason.MetadataFieldMissing =>
                "The sequential metadata field no longer exists.",

            ProcedureRefusalReason.ModelDeleteUnitBusy =>
                "Cannot delete a model while one of its units is busy with a run operation.",
            ProcedureRefusalReason.ModelDeleteUnitLatched =>
                "Cannot delete a model while one of its Units has a latched interlock.",

            ProcedureRefusalReason.ProtectedInterlockDisableRefused =>
                "Cannot disable the interlock while a Unit is busy or latched.",
            ProcedureRefusalReason.ProtectedUnitRemovalRefused =>
                "Cannot remove Unit '{0}' while it is busy or has a latched interlock.",
            ProcedureRefusalReason.ProtectedUnitInterlockChangeRefused =>
                "Cannot change the interlock source or polarity of Unit '{0}' while it is busy or latched.",

            ProcedureRefusalReason.ModelDefaultInterlockTagNotBoolean =>
                "The default interlock of model '{0}' names a Tag that cannot be converted to Boolean.",
            ProcedureRefusalReason.ModelDefaultInterlockVariableNotBoolean =>
                "The default interlock of model '{0}' names a Variable that cannot be converted to Boolean.",
            ProcedureRefusalReason.UnitInterlockTagNotBoolean =>
                "The interlock of unit '{0}' names a Tag that cannot be converted to Boolean.",
            ProcedureRefusalReason.UnitInterlockVariableNotBoolean =>
                "The interlock of unit '{0}' names a Variable that cannot be converted to Boolean.",

            ProcedureRefusalReason.AutomationSelectorSourceInvalid =>
                "The automation selector of unit '{0}' points at both a Tag and a Variable, or carries an empty identity.",
            ProcedureRefusalReason.AutomationSelectionModeUnsupported =>
                "The automation of unit '{0}' stores a selection mode this build does not know.",
            ProcedureRefusalReason.AutomationCommandSourceRepeated =>
                "The automation of unit '{0}' names the same run command more than once, or a command this build does not know.",
            ProcedureRefusalReason.AutomationCommandSourceInvalid =>
                "The {0} command of unit '{1}' points at both a Tag and a Variable, or at neither. Pick one.",
            ProcedureRefusalReason.AutomationSelectorCodeInvalid =>
                "A selector code of unit '{0}' is repeated, or names no Procedure.",
            ProcedureRefusalReason.AutomationMetadataMappingRepeated =>
                "A metadata mapping of unit '{0}' is repeated, or leaves its Procedure or its field unnamed.",
            ProcedureRefusalReason.AutomationMetadataSourceIncomplete =>
                "A metadata mapping of unit '{0}' reads a source it does not name.",
            ProcedureRefusalReason.AutomationReturnInvalid =>
                "A return of unit '{0}' names no Tag, or repeats one the automation already writes.",

            ProcedureRefusalReason.ActionNameMissing =>
                "An action needs an operational name.",
            ProcedureRefusalReason.SequentialCounterValueOutOfRange =>
                "Sequential metadata '{0}' counter is outside 0–{1}.",
            ProcedureRefusalReason.SequentialUnitCodeMissing =>
                "Sequential metadata '{0}' needs a Unit code. Set it on the model's own page, in the Units table.",
            ProcedureRefusalReason.SequentialProcedureCodeMissing =>
                "Sequential metadata '{0}' needs a Procedure code. Set it on the procedure's own page, beside its name.",

            ProcedureRefusalReason.RuntimeStoppingTagRename =>
                "Process runtime is stopping; tag identities cannot be renamed.",
            ProcedureRefusalReason.RuntimeStoppingAddressRename =>
                "Process runtime is stopping; Process addresses cannot be renamed.",
            ProcedureRefusalReason.UnitAddressMutationInProgress =>
                "Unit '{0}' already has a Process address mutation in progress.",
            ProcedureRefusalReason.RuntimeStoppingRunStart =>
                "Process runtime is stopping; no new run can start.",
            ProcedureRefusalReason.RuntimeStoppingInterlockRearm =>
                "Process runtime is stopping; the interlock cannot be rearmed.",
            ProcedureRefusalReason.DatalogNotOnModel =>
                "The datalog was not found on this unit's model.",
            ProcedureRefusalReason.EvaluationNotOnModel =>
                "The evaluation was not found on this unit's model.",
            ProcedureRefusalReason.NoBoundDatalogChannel =>
                "No datalog channel resolves to a bound source on unit '{0}'.",
            ProcedureRefusalReason.RunAlreadyEnding =>
                "The run is already ending.",
            ProcedureRefusalReason.RecipeNotOnModel =>
                "The recipe was not found on this unit's model.",
            ProcedureRefusalReason.StandaloneNeedsInstantRecipe =>
                "Only an instant recipe applies as a standalone action.",
            ProcedureRefusalReason.RecipeSetpointChannelMissing =>
                "A recipe setpoint targets a channel that no longer exists.",
            ProcedureRefusalReason.ChannelNotWritable =>
                "Channel '{0}' is not writable.",
            ProcedureRefusalReason.SetpointValueDoesNotFitCategory =>
                "Value '{0}' does not fit type {1}.",
            ProcedureRefusalReason.ChannelNotBoundOnUnit =>
                "Channel '{0}' is not bound on unit '{1}'.",
            ProcedureRefusalReason.RunHasNoTemporalProfileToHold =>
                "This run has no temporal profile to hold.",
            ProcedureRefusalReason.RunHasNoTemporalProfileToResume =>
                "This run has no temporal profile to resume.",

            ProcedureRefusalReason.LabelTemplateNeedsName =>
                "A label template needs a name.",
            ProcedureRefusalReason.LabelTemplateTooLarge =>
                "The label command file exceeds the 2 MB limit.",
            ProcedureRefusalReason.LabelTemplateMissing =>
                "The label template no longer exists.",
            ProcedureRefusalReason.LabelTemplateHasNoCommands =>
                "This label template has no printer commands yet.",
            ProcedureRefusalReason.LabelArtifactMissing =>
                "The label artifact no longer exists.",
            ProcedureRefusalReason.LabelHasNoCommandsToSend =>
                "This label has no generated commands to send.",
            ProcedureRefusalReason.LabelQueueFailureNotRecorded =>
                "The queue failure could not be recorded. Treat this send as uncertain.",
            ProcedureRefusalReason.LabelSendNotRecorded =>
                "The queue accepted the label, but that result could not be recorded. Treat this send as uncertain.",
            ProcedureRefusalReason.PrinterQueueNotChosen =>
                "Choose an installed printer queue.",
            ProcedureRefusalReason.LabelWhileRunActive =>
                "Cannot generate a label while the run is active.",
            ProcedureRefusalReason.LabelTemplateOfLabelMissing =>
                "The template this label uses no longer exists.",
            ProcedureRefusalReason.LabelNotConfiguredOnProcedure =>
                "That label is no longer configured on this run's procedure.",
            ProcedureRefusalReason.ProcedureConfiguresNoLabel =>
                "This run's procedure configures no label to generate.",
            ProcedureRefusalReason.ProcedureGoneConfiguresNoLabel =>
                "This run's procedure no longer exists, so it configures no label to generate.",

            ProcedureRefusalReason.TerminalRunSnapshotUnavailable =>
                "The terminal run snapshot is not available.",
            ProcedureRefusalReason.UnitHasNoEnabledInterlock =>
                "This Unit has no enabled interlock.",
            ProcedureRefusalReason.InterlockSourceUnavailableForRearm =>
                "The interlock source is unavailable; it cannot be rearmed.",
            ProcedureRefusalReason.InterlockSourceActiveForRearm =>
                "The interlock source is still active; it cannot be rearmed.",
            ProcedureRefusalReason.UnitHasNoLatchedInterlock =>
                "This Unit has no latched interlock to rearm.",
            ProcedureRefusalReason.InterlockNotAwaitingReset =>
                "The interlock source must be good and safe before rearm.",
            ProcedureRefusalReason.InterlockRearmWaitsForRun =>
                "Wait for the affected run to finish its interlock finalization before rearming.",
            ProcedureRefusalReason.InterlockSourceBecameUnavailable =>
                "The interlock source became unavailable during rearm.",
            ProcedureRefusalReason.InterlockSourceBecameActive =>
                "The interlock source became active during rearm.",
            ProcedureRefusalReason.InterlockConfigurationChanged =>
                "The interlock configuration changed during rearm.",

            ProcedureRefusalReason.RunFileHasNoHistory =>
                "The run file has no history snapshot. The run never finished saving, so there is nothing to report.",
            ProcedureRefusalReason.ReportArtifactMissing =>
                "The report artifact no longer exists.",
            ProcedureRefusalReason.ReportFileNoLongerStored =>
                "The report PDF is no longer stored under the reports directory. Regenerate it before resending.",
            ProcedureRefusalReason.ReportPrintFailureNotRecorded =>
                "The report print failure could not be recorded. Treat this send as uncertain.",
            ProcedureRefusalReason.ReportSendNotRecorded =>
                "The queue accepted the report, but that result could not be recorded. Treat this send as uncertain.",
            ProcedureRefusalReason.ReportWhileRunActive =>
                "Cannot generate a report while the run is active.",
            ProcedureRefusalReason.ReportTemplateMissing =>
                "The report no longer exists.",
            ProcedureRefusalReason.NoFinishedRunForSample =>
                "No finished run is recorded on this station yet, so a sample has nothing to fill this report with.",

            ProcedureRefusalReason.ExportFileNameUnavailable =>
                "Unable to reserve a unique export file name for this run session.",
            ProcedureRefusalReason.GlabExportNeedsFinishedRun =>
                "Only a finished run (completed, aborted or failed) can be exported as GLAB.",

            ProcedureRefusalReason.PdfPrinterUnavailable =>
                "PDF printer access is unavailable in this host. Run the Windows desktop app to use an installed print queue.",
            ProcedureRefusalReason.RawPrinterUnavailable =>
                "RAW printer access is unavailable in this host. Run the Windows desktop app to use an installed print queue.",

            ProcedureRefusalReason.SessionDeleteRunActive =>
                "Cannot delete a session while its run operation is still active or finalizing.",
            ProcedureRefusalReason.SessionDeleteRunHoldsLocks =>
                "Cannot delete a session while its run still owns its source locks.",

            ProcedureRefusalReason.CommentNeedsText =>
                "A comment needs some text.",
            ProcedureRefusalReason.AnnotationNeedsText =>
                "An annotation needs some text.",
            ProcedureRefusalReason.UnitHasNoActiveRun =>
                "The unit has no active run.",
            ProcedureRefusalReason.UnitHasNoRunToCommentOn =>
                "The unit has no run to comment on.",
            ProcedureRefusalReason.MetadataFieldRequired =>
                "Metadata field '{0}' is required.",
            ProcedureRefusalReason.MetadataFieldMustBeNumeric =>
                "Metadata field '{0}' must be numeric.",
            ProcedureRefusalReason.RecipeTagMissing =>
                "Tag '{0}' was not found.",
            ProcedureRefusalReason.RecipeVariableMissing =>
                "Variable '{0}' was not found.",
            ProcedureRefusalReason.ChannelSourceInUseByRun =>
                "Source for channel '{0}' is in use by the run on '{1}'.",
            ProcedureRefusalReason.LabelTextNotRepresentable =>
                "Line {0} contains '{1}', which {2} cannot represent.",
            ProcedureRefusalReason.LabelValueNotPrintable =>
                "The value for marker '{0}' holds '{1}', which printer commands cannot carry.",
            ProcedureRefusalReason.LabelMarkerSetMismatch =>
                "Marker values must match the template exactly. Missing: {0}. Unknown: {1}.",
            ProcedureRefusalReason.LabelBytesNotText =>
                "Byte {0} at offset {1} is not {2} text.",
            ProcedureRefusalReason.LabelBytesNotWritableBack =>
                "These commands cannot be written back as {0} text.",
            ProcedureRefusalReason.LabelBytesNotRoundTripping =>
                "These commands do not survive a round trip through {0}.",
            ProcedureRefusalReason.LabelTextLineEndingsMixed =>
                "The line endings are mixed: some lines end with CR LF and others with LF alone.",
            ProcedureRefusalReason.LabelTextBareCarriageReturn =>
                "A line ends with a carriage return that no line feed follows.",
            ProcedureRefusalReason.LabelTextControlCharacter =>
                "Line {0} holds the control character {1}, which a text field can neither show nor preserve.",
            ProcedureRefusalReason.LabelValueNotEncodable =>
                "The value for marker '{0}' holds a character that {1} cannot represent.",
            ProcedureRefusalReason.LabelMarkerNameStart =>
                "Malformed label marker at byte offset {0}: the name must start with A-Z.",
            ProcedureRefusalReason.LabelMarkerNameTooLong =>
                "Malformed label marker at byte offset {0}: the name exceeds 64 characters.",
            ProcedureRefusalReason.LabelMarkerNameCharacters =>
                "Malformed label marker at byte offset {0}: the name may contain only A-Z, 0-9 or underscore.",
            ProcedureRefusalReason.LabelMarkerNotClosed =>
                "Malformed label marker at byte offset {0}: the marker is not closed.",
            ProcedureRefusalReason.LabelMarkerBadEnd =>
                "Malformed label marker at byte offset {0}: the marker must end with }}}}.",
            ProcedureRefusalReason.CommentMissing =>
                "The comment no longer exists.",
            ProcedureRefusalReason.RunFileMissing =>
                "The run file is no longer on this station. It was deleted or moved.",
            ProcedureRefusalReason.DatabaseRowMissing =>
                "That row is no longer in the run's file.",

            _ => reason.ToString()
        };
    }
}
