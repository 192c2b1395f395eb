namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Named refusal reasons. The domain is the single authority for every
/// rule; the desktop mapper translates each into operator-facing prose.
/// </summary>
public enum ProcedureRefusalReason
{
    /// <summary>
    /// Each reason maps to operator prose in the desktop mapper; the domain decides which one
    /// applies.
    /// </summary>
    ProductiveOutputModeUnsupported,
    ProductiveOutputCycleNeedsTemporalMode,
    ProductiveOutputQuantityNotPositive,
    ProductiveOutputCountMustBeOnePerCompletion,
    ProductiveOutputUnitMissing,
    ReferenceRateTimeUnitUnsupported,
    ReferenceOutputRateNotPositive,
    /// <summary>
    /// Evaluation and occurrences read recorded data, so they need a datalog.
    /// </summary>
    EvaluationWithoutDatalog,
    OccurrenceWithoutDatalog,
    NothingToRun,
    InstantModeNeedsInstantRecipe,
    ControlledModeNeedsInstantRecipe,
    TemporalModeNeedsDuration,
    TemporalModeNeedsTemporalRecipe,
    RecipeProfileLongerThanWindow,
    RecipeValueMissing,
    RecipeValueDoesNotFitChannel,
    OccurrenceConditionInvalid,
    OccurrenceWatchesUnrecordedChannel,
    /// <summary>
    /// Model and Unit pairs below repeat the same productivity checks at each level.
    /// </summary>
    ModelDuplicateProcedureIdentities,
    ModelProductivityPeriodUnitUnsupported,
    ModelProductivityPeriodNotPositive,
    ModelProductivityPeriodTooLong,
    ModelQuantityWithoutName,
    ModelQuantityNameRepeated,
    ModelQuantityWithoutSource,
    UnitProductivityPeriodUnitUnsupported,
    UnitProductivityPeriodNotPositive,
    UnitProductivityPeriodTooLong,
    UnitQuantityWithoutName,
    UnitQuantityNameRepeated,
    UnitQuantityWithoutSource,
    QuantityRepeatsProcedure,
    QuantityProcedureOutsideModel,
    QuantityProcedureNotProductive,
    QuantitySumsIncompatibleUnits,
    ModelDefaultInterlockSourceInvalid,
    UnitInterlockSourceInvalid,
    ChannelBindingPointsAtTwoSources,
    ChannelNumberRepeated,

    /// <summary>Unit bindings and the model monitor reference the same occurrence target.</summary>
    ChannelOccurrenceReferenceRepeated,
    /// <summary>
    /// The Sequential reasons check counter format and state at save and at run start.
    /// </summary>
    SequentialCounterDigitsOutOfRange,
    SequentialInitialValueOutOfRange,
    SequentialCounterPartCountInvalid,
    SequentialYearDigitsInvalid,
    SequentialCounterScopeUnresolved,
    SequentialCounterDigitsBelowNextValue,
    MetadataFieldNoLongerSequential,
    MetadataCounterNextValueOutOfRange,
    MetadataCounterStateMissing,
    MetadataFieldMissing,
    ModelDeleteUnitBusy,

    /// <summary>
    /// Deleting a model is refused while one of its units is busy or latched.
    /// </summary>
    ModelDeleteUnitLatched,
    ProtectedInterlockDisableRefused,
    ProtectedUnitRemovalRefused,
    ProtectedUnitInterlockChangeRefused,

    /// <summary>Default Stop channel tag is ordinary or points at another variable.</summary>
    ModelDefaultInterlockTagNotBoolean,

    /// <summary>Default Stop channel variable is not a Boolean.</summary>
    ModelDefaultInterlockVariableNotBoolean,

    /// <summary>Unit-specific Stop channel tag is ordinary or mismatched.</summary>
    UnitInterlockTagNotBoolean,

    /// <summary>Unit-specific Stop channel variable is not a Boolean.</summary>
    UnitInterlockVariableNotBoolean,

    /// <summary>Automation selector tag/variable is absent or not an integer.</summary>
    AutomationSelectorSourceInvalid,

    /// <summary>One configured mode has no compatible process-start implementation.</summary>
    AutomationSelectionModeUnsupported,

    /// <summary>Idle and Run point at the same command source.</summary>
    AutomationCommandSourceRepeated,

    /// <summary>Idle/Run command tag/variable is absent or not a Boolean.</summary>
    AutomationCommandSourceInvalid,

    /// <summary>One selector numeric code exceeds the representable range.</summary>
    AutomationSelectorCodeInvalid,

    /// <summary>Two metadata fields are mapped from the same selector.</summary>
    AutomationMetadataMappingRepeated,

    /// <summary>A configured value source lacks tag and variable provenance.</summary>
    AutomationMetadataSourceIncomplete,

    /// <summary>Return tag/variable is absent or not a Boolean.</summary>
    AutomationReturnInvalid,

    /// <summary>A label or report action has no name.</summary>
    ActionNameMissing,
    /// <summary>
    /// Raised at render time, when an actual counter or code is missing.
    /// </summary>
    SequentialCounterValueOutOfRange,
    SequentialUnitCodeMissing,
    SequentialProcedureCodeMissing,
    /// <summary>
    /// RuntimeStopping reasons refuse work while the runtime shuts down.
    /// </summary>
    RuntimeStoppingTagRename,
    RuntimeStoppingAddressRename,
    UnitAddressMutationInProgress,
    RuntimeStoppingRunStart,
    RuntimeStoppingInterlockRearm,

    /// <summary>Datalog enabled on a unit of a model that defines no recorded channel.</summary>
    DatalogNotOnModel,

    /// <summary>Evaluation enabled on a unit of a model that defines no criterion.</summary>
    EvaluationNotOnModel,

    /// <summary>Datalog enabled on a unit with no bound channel.</summary>
    NoBoundDatalogChannel,

    /// <summary>A stop command arrived while the run was already ending.</summary>
    RunAlreadyEnding,

    /// <summary>Recipe selected for a model that owns a different recipe.</summary>
    RecipeNotOnModel,

    /// <summary>
    /// Standalone runs accept only an instant recipe.
    /// </summary>
    StandaloneNeedsInstantRecipe,

    /// <summary>The recipe's setpoint channel is absent from the selected unit.</summary>
    RecipeSetpointChannelMissing,

    /// <summary>The bound channel has no Write access.</summary>
    ChannelNotWritable,

    /// <summary>The recipe value does not fit the channel category.</summary>
    SetpointValueDoesNotFitCategory,

    /// <summary>The channel is not bound on this unit.</summary>
    ChannelNotBoundOnUnit,

    /// <summary>Hold was requested with no temporal profile to hold.</summary>
    RunHasNoTemporalProfileToHold,

    /// <summary>Resume was requested with no held temporal profile.</summary>
    RunHasNoTemporalProfileToResume,

    /// <summary>A label template needs a name.</summary>
    LabelTemplateNeedsName,

    /// <summary>The file is larger than the size limit.</summary>
    LabelTemplateTooLarge,

    /// <summary>The referenced label or its template has been deleted.</summary>
    LabelTemplateMissing,

    /// <summary>The template contains only markers or separators.</summary>
    LabelTemplateHasNoCommands,
    /// <summary>
    /// Label send reasons cover stored artifacts and recording of the queue answer.
    /// </summary>
    LabelArtifactMissing,
    LabelHasNoCommandsToSend,
    LabelQueueFailureNotRecorded,
    LabelSendNotRecorded,
    PrinterQueueNotChosen,

    /// <summary>An active run must wait until it reaches its final state.</summary>
    LabelWhileRunActive,

    /// <summary>The stored label references a template that is no longer in the model.</summary>
    LabelTemplateOfLabelMissing,

    /// <summary>The active procedure action uses a different stable identity.</summary>
    LabelNotConfiguredOnProcedure,

    /// <summary>No Label action exists to attach a reference to.</summary>
    ProcedureConfiguresNoLabel,

    /// <summary>The active procedure action disappeared while a reference was unchosen.</summary>
    ProcedureGoneConfiguresNoLabel,

    /// <summary>The run's durable finalized metadata snapshot could not be read.</summary>
    TerminalRunSnapshotUnavailable,

    /// <summary>No enabled Stop channel exists on the selected unit.</summary>
    UnitHasNoEnabledInterlock,

    /// <summary>A rearm command observed the configured Stop source unavailable.</summary>
    InterlockSourceUnavailableForRearm,

    /// <summary>A rearm command observed the Stop source still true.</summary>
    InterlockSourceActiveForRearm,
    /// <summary>
    /// Interlock rearm reasons; rearm needs a latched interlock whose source is available and
    /// false.
    /// </summary>
    UnitHasNoLatchedInterlock,
    InterlockNotAwaitingReset,
    InterlockRearmWaitsForRun,
    InterlockSourceBecameUnavailable,
    InterlockSourceBecameActive,
    InterlockConfigurationChanged,

    /// <summary>Export needs a readable per-run file.</summary>
    RunFileHasNoHistory,
    /// <summary>
    /// Report reasons mirror the label send reasons.
    /// </summary>
    ReportArtifactMissing,
    ReportFileNoLongerStored,
    ReportPrintFailureNotRecorded,
    ReportSendNotRecorded,

    /// <summary>An active run must finish before a report is stored or sent.</summary>
    ReportWhileRunActive,

    /// <summary>The stored report references a local template that was deleted.</summary>
    ReportTemplateMissing,

    /// <summary>Demo needs the newest finished run of a compatible procedure on this station.</summary>
    NoFinishedRunForSample,

    /// <summary>The per-run file has no stored filename to derive an export target from.</summary>
    ExportFileNameUnavailable,

    /// <summary>.glab export's run gate: only finished runs.</summary>
    GlabExportNeedsFinishedRun,

    /// <summary>The operating system's fixed PDF printer is unavailable.</summary>
    PdfPrinterUnavailable,

    /// <summary>The selected raw queue is no longer installed or cannot accept its driver job.</summary>
    RawPrinterUnavailable,

    /// <summary>The run producing the selected session is still active.</summary>
    SessionDeleteRunActive,

    /// <summary>The run producing the selected session still owns one of its locks.</summary>
    SessionDeleteRunHoldsLocks,
    /// <summary>
    /// Empty comments and annotations are refused.
    /// </summary>
    CommentNeedsText,
    AnnotationNeedsText,

    /// <summary>The selected unit has no active run.</summary>
    UnitHasNoActiveRun,

    /// <summary>The selected unit has no run to comment on.</summary>
    UnitHasNoRunToCommentOn,
    /// <summary>
    /// Metadata reasons are checked against the active mode's fields.
    /// </summary>
    MetadataFieldRequired,
    MetadataFieldMustBeNumeric,
    RecipeTagMissing,
    RecipeVariableMissing,
    ChannelSourceInUseByRun,
    /// <summary>
    /// Label text and marker reasons come from template validation and rendering.
    /// </summary>
    LabelTextNotRepresentable,
    LabelValueNotPrintable,
    LabelMarkerSetMismatch,
    LabelBytesNotText,
    LabelBytesNotWritableBack,
    LabelBytesNotRoundTripping,
    LabelTextLineEndingsMixed,
    LabelTextBareCarriageReturn,
    LabelTextControlCharacter,
    LabelValueNotEncodable,
    LabelMarkerNameStart,
    LabelMarkerNameTooLong,
    LabelMarkerNameCharacters,
    LabelMarkerNotClosed,
    LabelMarkerBadEnd,
    /// <summary>
    /// A comment is required.
    /// </summary>
    CommentMissing,

    /// <summary>The run file is missing.</summary>
    RunFileMissing,

    /// <summary>
    /// The query returned no row: the row is not written and the attempt
    /// closes Refused.
    /// </summary>
    DatabaseRowMissing,
}
