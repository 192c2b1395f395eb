/*
 * Tracks one occurrence definition's condition over channel values and turns its changes into
 * transitions that a caller must confirm or roll back in order. Evaluate first checks whether
 * every referenced channel has a value, raising Unavailable or Restored, then evaluates the
 * condition and waits out the on or off delay before raising Activated or Cleared. Each
 * transition's sequence number is NextObservationSequence plus its position in the returned list,
 * and Confirm or Rollback accepts only the one equal to NextObservationSequence. The observation
 * snapshot is published with Volatile writes, while TryRefreshDefinition and TryReplaceDefinition
 * swap in definitions that keep the same id, delays, enabled and armed settings and channels.
 */
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Admission;

internal sealed class OccurrenceJudge
{
    /// <summary>
    /// Value equality over all three members is what TryRefreshDefinition compares, so a changed
    /// data type alone makes a refresh fail.
    /// </summary>
    internal readonly record struct ChannelReference(
        Guid ChannelId,
        string Identifier,
        ApplicationDataType DataType = ApplicationDataType.Real);

    private OccurrenceDefinition definition;
    /// <summary>
    /// Only the known channels whose identifier appears in the condition, in the order the caller
    /// supplied them.
    /// </summary>
    private IReadOnlyList<ChannelReference> knownChannels;
    /// <summary>
    /// Validation error for the current definition; while set, Evaluate publishes it and skips all
    /// availability and condition work.
    /// </summary>
    private OccurrenceConditionError? persistentEvaluationError;
    private OccurrenceConditionError? evaluationError;
    private JudgeConditionState conditionState = JudgeConditionState.Unknown;
    private JudgeAvailability availabilityState = JudgeAvailability.Unknown;
    /// <summary>
    /// Start time and direction of a condition change still waiting out its delay; both are null
    /// when nothing is pending.
    /// </summary>
    private DateTimeOffset? pendingSince;
    private bool? pendingTarget;
    private DateTimeOffset? activeSince;
    /// <summary>
    /// Name, message and severity are copied from the definition when the occurrence activates, so
    /// a later refresh does not alter the active record until it clears.
    /// </summary>
    private string? activeOccurrenceName;
    private string? activeOccurrenceMessage;
    private OccurrenceSeverity? activeOccurrenceSeverity;
    /// <summary>
    /// Identifiers seen missing during the current outage; Restored reports those still referenced,
    /// then the set is emptied.
    /// </summary>
    private readonly HashSet<string> activeUnavailableIdentifiers =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Read by other threads through CurrentObservation; it advances on Confirm, on Rollback and on
    /// evaluations that raise no transition.
    /// </summary>
    private OccurrenceObservationSnapshot observationSnapshot;
    /// <summary>
    /// Sequence the next confirmed transition must carry; it only advances in Confirm.
    /// </summary>
    private long nextObservationSequence = 1;
    private readonly Guid observationId;
    private readonly DateTimeOffset observationStartedAt;
    private readonly OccurrenceObservationReason observationReason;

    public OccurrenceJudge(
        OccurrenceDefinition definition,
        IEnumerable<ChannelReference> knownChannels,
        OccurrenceObservationReason observationReason)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(knownChannels);

        // The channel list is materialised once so the filtering and the validation below
        // enumerate the same items.
        var channelSnapshot = knownChannels.ToArray();
        this.definition = definition;
        this.knownChannels = CreateReferencedChannels(definition, channelSnapshot);
        // Validation runs against every known channel, not just the referenced subset, and the
        // result also seeds the published error.
        persistentEvaluationError = CreateEvaluationError(definition, channelSnapshot);
        evaluationError = persistentEvaluationError;
        this.observationReason = observationReason;
        observationId = Guid.NewGuid();
        observationStartedAt = DateTimeOffset.UtcNow;
        observationSnapshot = CreateObservationSnapshot(CaptureState());
    }

    public OccurrenceDefinition Definition => definition;

    public OccurrenceConditionError? EvaluationError =>
        Volatile.Read(ref evaluationError);

    public IReadOnlyList<string> ReferencedIdentifiers =>
        [.. knownChannels.Select(
            static channel => channel.Identifier)];

    public IReadOnlyList<Guid> ReferencedChannelIds =>
        [.. knownChannels.Select(
            static channel => channel.ChannelId)];

    /// <summary>
    /// Computes the referenced channel ids for a definition without building a judge.
    /// </summary>
    internal static IReadOnlyList<Guid> GetReferencedChannelIds(
        OccurrenceDefinition definition,
        IEnumerable<ChannelReference> knownChannels)
    {
        return [.. CreateReferencedChannels(definition, knownChannels)
            .Select(static channel => channel.ChannelId)];
    }

    public bool IsActive => conditionState == JudgeConditionState.Active;

    public bool HasConfirmedCondition => conditionState != JudgeConditionState.Unknown;

    public bool IsUnavailable => availabilityState == JudgeAvailability.Unavailable;

    internal OccurrenceObservationSnapshot CurrentObservation =>
        Volatile.Read(ref observationSnapshot);

    internal RunOccurrenceObservationMarker ObservationMarker => new()
    {
        OccurrenceId = Definition.Id,
        ObservationId = ObservationId,
        ObservationStartedAt = ObservationStartedAt,
        ObservationReason = ObservationReason
    };

    public Guid ObservationId => observationId;

    public DateTimeOffset ObservationStartedAt => observationStartedAt;

    public OccurrenceObservationReason ObservationReason => observationReason;

    public long NextObservationSequence => nextObservationSequence;

    /// <summary>
    /// Accepts only definitions whose id, condition text, delays, enabled flag, armed mode and
    /// referenced channels all match, so in practice only fields such as name, message and severity
    /// can change; returns false and changes nothing otherwise.
    /// </summary>
    public bool TryRefreshDefinition(
        OccurrenceDefinition definition,
        IEnumerable<ChannelReference> knownChannels)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(knownChannels);

        var channelSnapshot = knownChannels.ToArray();
        var referencedChannels = CreateReferencedChannels(
            definition,
            channelSnapshot);

        if (definition.Id != this.definition.Id
            || !string.Equals(
                definition.Condition,
                this.definition.Condition,
                StringComparison.Ordinal)
            || definition.OnDelayMs != this.definition.OnDelayMs
            || definition.OffDelayMs != this.definition.OffDelayMs
            || definition.Enabled != this.definition.Enabled
            || definition.ArmedMode != this.definition.ArmedMode
            || !referencedChannels.SequenceEqual(this.knownChannels))
        {
            return false;
        }

        this.definition = definition;
        this.knownChannels = referencedChannels;
        persistentEvaluationError = CreateEvaluationError(
            definition,
            channelSnapshot);
        // A null result leaves the published error untouched; the next Evaluate overwrites it.
        if (persistentEvaluationError is not null)
        {
            Volatile.Write(ref this.evaluationError, persistentEvaluationError);
        }

        return true;
    }

    /// <summary>
    /// Allows a new condition and renamed identifiers, provided the id, delays, enabled flag and
    /// armed mode match, the new condition validates, and the referenced channel ids appear in the
    /// same order. Condition state, pending delay and sequence number are kept.
    /// </summary>
    public bool TryReplaceDefinition(
        OccurrenceDefinition definition,
        IEnumerable<ChannelReference> knownChannels)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(knownChannels);

        var channelSnapshot = knownChannels.ToArray();
        var referencedChannels = CreateReferencedChannels(
            definition,
            channelSnapshot);
        var evaluationError = CreateEvaluationError(
            definition,
            channelSnapshot);

        if (definition.Id != this.definition.Id
            || definition.OnDelayMs != this.definition.OnDelayMs
            || definition.OffDelayMs != this.definition.OffDelayMs
            || definition.Enabled != this.definition.Enabled
            || definition.ArmedMode != this.definition.ArmedMode
            || evaluationError is not null
            || !referencedChannels.Select(
                static channel => channel.ChannelId).SequenceEqual(
                    this.knownChannels.Select(
                    static channel => channel.ChannelId)))
        {
            return false;
        }

        // Because the channel ids match position by position, zipping pairs each old identifier
        // with its new name; only changed names go in the map, e.g. old T1 renamed TempA gives T1
        // to TempA.
        var identifierMap = this.knownChannels
            .Zip(referencedChannels)
            .Where(pair => !string.Equals(
                pair.First.Identifier,
                pair.Second.Identifier,
                StringComparison.Ordinal))
            .ToDictionary(
                pair => pair.First.Identifier,
                pair => pair.Second.Identifier,
                StringComparer.Ordinal);
        // Rewrites the outage set to the new names so a later Restored reports them, e.g. {T1}
        // becomes {TempA}; identifiers without a mapping stay as they are.
        if (identifierMap.Count > 0
            && activeUnavailableIdentifiers.Count > 0)
        {
            var migrated = activeUnavailableIdentifiers
                .Select(identifier => identifierMap.GetValueOrDefault(
                    identifier,
                    identifier))
                .ToArray();
            activeUnavailableIdentifiers.Clear();
            foreach (var identifier in migrated)
            {
                activeUnavailableIdentifiers.Add(identifier);
            }
        }

        this.definition = definition;
        this.knownChannels = referencedChannels;
        // The check above rejected any validation error, so the persistent error can be cleared.
        persistentEvaluationError = null;
        return true;
    }

    /// <summary>
    /// Returns zero, one or two transitions; with two, the first is Restored and the second
    /// Activated or Cleared, numbered consecutively.
    /// </summary>
    public IReadOnlyList<OccurrenceTransition> Evaluate(
        IReadOnlyDictionary<string, object?> values,
        IReadOnlySet<string> unavailableIdentifiers,
        DateTimeOffset utcNow)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(unavailableIdentifiers);

        var transitions = new List<OccurrenceTransition>(2);
        // The stored validation error blocks evaluation; pending delays are dropped and no
        // transition is raised.
        if (persistentEvaluationError is not null)
        {
            Volatile.Write(ref evaluationError, persistentEvaluationError);
            CommitCondition();
            return Commit(transitions);
        }

        // A channel counts as missing if the caller marks it unavailable, it has no entry in
        // values, or its value is null.
        var missingRawIdentifiers = knownChannels
            .Select(static channel => channel.Identifier)
            .Where(identifier =>
                unavailableIdentifiers.Contains(identifier)
                || !values.TryGetValue(identifier, out var value)
                || value is null)
            .ToList();

        if (missingRawIdentifiers.Count > 0)
        {
            // Only the first missing evaluation raises Unavailable; the condition state is left as
            // it was, so an active occurrence stays active through the outage.
            if (availabilityState != JudgeAvailability.Unavailable)
            {
                var before = CaptureState();
                availabilityState = JudgeAvailability.Unavailable;
                CommitCondition();
                foreach (var identifier in missingRawIdentifiers)
                {
                    activeUnavailableIdentifiers.Add(identifier);
                }

                transitions.Add(CreateTransition(
                    OccurrenceEventKind.Unavailable,
                    missingRawIdentifiers,
                    before,
                    transitions.Count));
            }
            else
            {
                // Already unavailable: identifiers that go missing later join the outage set
                // silently, so Restored lists them too.
                foreach (var identifier in missingRawIdentifiers)
                {
                    activeUnavailableIdentifiers.Add(identifier);
                }
            }

            return Commit(transitions);
        }

        if (availabilityState == JudgeAvailability.Unavailable)
        {
            var before = CaptureState();
            // Listed in referenced-channel order, keeping only identifiers recorded during this
            // outage.
            var recoveredIdentifiers = knownChannels
                .Select(static channel => channel.Identifier)
                .Where(activeUnavailableIdentifiers.Contains)
                .ToList();
            availabilityState = JudgeAvailability.Available;
            activeUnavailableIdentifiers.Clear();
            // Clearing the pending delay here means a change in progress before the outage
            // restarts its delay from this evaluation.
            CommitCondition();
            transitions.Add(CreateTransition(
                OccurrenceEventKind.Restored,
                recoveredIdentifiers,
                before,
                transitions.Count));
        }
        else if (availabilityState == JudgeAvailability.Unknown)
        {
            // The first evaluation with all values present becomes Available without a Restored
            // transition.
            availabilityState = JudgeAvailability.Available;
        }

        var evaluation = ConditionEvaluator.EvaluateCondition(
            definition.Condition,
            values);
        // Publishes this evaluation's error, or null, replacing any earlier one.
        Volatile.Write(ref this.evaluationError, evaluation.Error);
        // No boolean result means the condition could not be decided; the pending delay is
        // dropped.
        if (evaluation.Value is not { } target)
        {
            CommitCondition();
            return Commit(transitions);
        }

        // A first false result settles to Normal at once with no delay and no transition, whereas
        // a first true result must wait out OnDelayMs and then raises Activated.
        if (conditionState == JudgeConditionState.Unknown && !target)
        {
            conditionState = JudgeConditionState.Normal;
            CommitCondition();
            return Commit(transitions);
        }

        var displayState = conditionState == JudgeConditionState.Active;
        // The result already matches the settled state, so any change in progress is abandoned.
        if (conditionState != JudgeConditionState.Unknown && target == displayState)
        {
            CommitCondition();
            return Commit(transitions);
        }

        // Timing starts only when the target direction changes; repeated identical results keep
        // the original start time.
        if (pendingTarget != target)
        {
            pendingTarget = target;
            pendingSince = utcNow;
        }

        var configuredDelayMs = target
            ? definition.OnDelayMs
            : definition.OffDelayMs;
        // Example: OnDelayMs 500 and the first true at t=0; at t=300 300 is below 500 so nothing
        // happens and the pending start is kept; at t=500 the check fails and the occurrence
        // activates. A delay of zero fires on the first evaluation.
        if ((utcNow - pendingSince!.Value).TotalMilliseconds < configuredDelayMs)
        {
            return Commit(transitions);
        }

        // Captured before the change so Rollback can restore it.
        var stateBefore = CaptureState();
        conditionState = target ? JudgeConditionState.Active : JudgeConditionState.Normal;
        if (target)
        {
            activeSince = utcNow;
            activeOccurrenceName = definition.Name;
            activeOccurrenceMessage = definition.Message;
            activeOccurrenceSeverity = definition.Severity;
        }
        else
        {
            activeSince = null;
            activeOccurrenceName = null;
            activeOccurrenceMessage = null;
            activeOccurrenceSeverity = null;
        }

        CommitCondition();
        transitions.Add(CreateTransition(
            target ? OccurrenceEventKind.Activated : OccurrenceEventKind.Cleared,
            Array.Empty<string>(),
            stateBefore,
            transitions.Count));
        return Commit(transitions);
    }

    /// <summary>
    /// Requires the transition holding the current sequence; advancing the counter lets the next
    /// transition in the same batch be confirmed, and the snapshot then shows this transition's
    /// After state.
    /// </summary>
    public void Confirm(OccurrenceTransition transition)
    {
        EnsureCurrentTransition(transition);
        // checked makes an overflowing counter throw rather than wrap.
        nextObservationSequence = checked(nextObservationSequence + 1);
        UpdateObservationSnapshot(transition.After);
    }

    /// <summary>
    /// Restores the state captured before the transition without advancing the sequence, so a
    /// second transition from the same batch can no longer pass EnsureCurrentTransition.
    /// </summary>
    public void Rollback(OccurrenceTransition transition)
    {
        EnsureCurrentTransition(transition);
        Restore(transition.Before);
        // The Before of Unavailable still holds the pending delay, captured before it was cleared;
        // clearing it again means the delay starts afresh after the rollback.
        if (transition.Kind == OccurrenceEventKind.Unavailable)
        {
            CommitCondition();
        }

        UpdateObservationSnapshot();
    }

    /// <summary>
    /// Drops any change waiting on its delay.
    /// </summary>
    private void CommitCondition()
    {
        pendingSince = null;
        pendingTarget = null;
    }

    /// <summary>
    /// The outage set is copied into a new list so later changes to the set do not alter the
    /// snapshot.
    /// </summary>
    private JudgeSnapshot CaptureState()
    {
        return new JudgeSnapshot(
            conditionState,
            availabilityState,
            pendingSince,
            pendingTarget,
            [.. activeUnavailableIdentifiers],
            activeSince,
            activeOccurrenceName,
            activeOccurrenceMessage,
            activeOccurrenceSeverity);
    }

    /// <summary>
    /// Restores every field of CaptureState, rebuilding the outage set from the snapshot's copy.
    /// </summary>
    private void Restore(JudgeSnapshot state)
    {
        conditionState = state.ConditionState;
        availabilityState = state.AvailabilityState;
        pendingSince = state.PendingSince;
        pendingTarget = state.PendingTarget;
        activeSince = state.ActiveSince;
        activeOccurrenceName = state.ActiveOccurrenceName;
        activeOccurrenceMessage = state.ActiveMessage;
        activeOccurrenceSeverity = state.ActiveSeverity;
        activeUnavailableIdentifiers.Clear();
        foreach (var identifier in state.OutageIdentifiers)
        {
            activeUnavailableIdentifiers.Add(identifier);
        }
    }

    /// <summary>
    /// With no transitions the current state is published at once; otherwise publication waits for
    /// Confirm.
    /// </summary>
    private IReadOnlyList<OccurrenceTransition> Commit(
        List<OccurrenceTransition> transitions)
    {
        if (transitions.Count == 0)
        {
            UpdateObservationSnapshot();
        }
        else
        {
            // Only the last transition gets the final state; an earlier one keeps the state
            // captured when it was built, e.g. a Restored followed by Activated keeps the state
            // just after recovery.
            transitions[^1].After = CaptureState();
        }

        return transitions;
    }

    private void UpdateObservationSnapshot()
    {
        UpdateObservationSnapshot(CaptureState());
    }

    private void UpdateObservationSnapshot(JudgeSnapshot state)
    {
        Volatile.Write(
            ref observationSnapshot,
            CreateObservationSnapshot(state));
    }

    /// <summary>
    /// The three booleans are derived the same way as HasConfirmedCondition, IsActive and
    /// IsUnavailable.
    /// </summary>
    private OccurrenceObservationSnapshot CreateObservationSnapshot(JudgeSnapshot state) => new(
        Definition.Id,
        ObservationId,
        ObservationStartedAt,
        state.ConditionState != JudgeConditionState.Unknown,
        state.ConditionState == JudgeConditionState.Active,
        state.AvailabilityState == JudgeAvailability.Unavailable,
        state.ActiveSince,
        state.ActiveOccurrenceName,
        state.ActiveMessage,
        state.ActiveSeverity);

    /// <summary>
    /// The ordinal is the transition's position in the current batch, so a batch gets
    /// NextObservationSequence and NextObservationSequence plus one.
    /// </summary>
    private OccurrenceTransition CreateTransition(
        OccurrenceEventKind kind,
        IReadOnlyList<string> affectedIdentifiers,
        JudgeSnapshot before,
        int ordinal)
    {
        return new OccurrenceTransition(
            this,
            kind,
            affectedIdentifiers,
            before,
            checked(nextObservationSequence + ordinal));
    }

    /// <summary>
    /// Guards Confirm and Rollback: the transition must come from this judge and carry the sequence
    /// now expected.
    /// </summary>
    private void EnsureCurrentTransition(OccurrenceTransition transition)
    {
        ArgumentNullException.ThrowIfNull(transition);
        if (!ReferenceEquals(transition.Owner, this))
        {
            throw new InvalidOperationException(
                "The occurrence transition belongs to another judge.");
        }

        if (transition.ObservationSequence != nextObservationSequence)
        {
            throw new InvalidOperationException(
                $"Occurrence transition sequence {transition.ObservationSequence} cannot be confirmed or rolled back while {nextObservationSequence} is pending.");
        }
    }

    /// <summary>
    /// Keeps the known channels whose identifier appears among the condition's channel names, in
    /// the caller's order; names with no known channel are left out.
    /// </summary>
    private static IReadOnlyList<ChannelReference> CreateReferencedChannels(
        OccurrenceDefinition definition,
        IEnumerable<ChannelReference> knownChannels)
    {
        var identifiers = ChannelExpressions.GetChannelNames(definition.Condition)
            .ToHashSet(StringComparer.Ordinal);

        return [.. knownChannels.Where(
            channel => identifiers.Contains(channel.Identifier))];
    }

    /// <summary>
    /// Checks the condition against all known channels with their data types; null means it is
    /// valid.
    /// </summary>
    private static OccurrenceConditionError? CreateEvaluationError(
        OccurrenceDefinition definition,
        IEnumerable<ChannelReference> knownChannels)
    {
        return ConditionEvaluator.ValidateCondition(
            definition.Condition,
            knownChannels.Select(
                channel => new ConditionEvaluator.KnownChannel(
                    channel.Identifier,
                    channel.DataType)));
    }

    /// <summary>
    /// Unknown until the first decided result; only Normal and Active are settled states.
    /// </summary>
    internal enum JudgeConditionState
    {
        Unknown,
        Normal,
        Active
    }

    /// <summary>
    /// Unknown until the first evaluation that finds all referenced channels present or any
    /// missing.
    /// </summary>
    internal enum JudgeAvailability
    {
        Unknown,
        Available,
        Unavailable
    }

    /// <summary>
    /// Record of one state change that copies the definition's fields and the judge's observation
    /// identity when built, so later definition swaps do not change it; the owner reference and the
    /// two snapshots drive Confirm and Rollback.
    /// </summary>
    internal sealed class OccurrenceTransition
    {
        private readonly OccurrenceEventKind kind;
        private readonly IReadOnlyList<string> affectedIdentifiers;
        private readonly Guid occurrenceId;
        private readonly string occurrenceName;
        private readonly string occurrenceMessage;
        private readonly OccurrenceSeverity occurrenceSeverity;
        private readonly string condition;
        private readonly int onDelayMs;
        private readonly int offDelayMs;
        private readonly IReadOnlyList<Guid> referencedChannelIds;
        private readonly Guid observationId;
        private readonly long observationSequence;
        private readonly DateTimeOffset observationStartedAt;
        private readonly OccurrenceObservationReason observationReason;
        private readonly OccurrenceJudge owner;
        private readonly JudgeSnapshot before;
        private JudgeSnapshot after;

        internal OccurrenceTransition(
            OccurrenceJudge owner,
            OccurrenceEventKind kind,
            IReadOnlyList<string> affectedIdentifiers,
            JudgeSnapshot before,
            long observationSequence)
        {
            this.owner = owner;
            this.kind = kind;
            this.affectedIdentifiers = affectedIdentifiers;
            this.before = before;
            // Initial After value; Commit replaces it on the last transition of the batch.
            after = owner.CaptureState();
            this.observationSequence = observationSequence;
            occurrenceId = owner.Definition.Id;
            occurrenceName = owner.Definition.Name;
            occurrenceMessage = owner.Definition.Message;
            occurrenceSeverity = owner.Definition.Severity;
            condition = owner.Definition.Condition;
            onDelayMs = owner.Definition.OnDelayMs;
            offDelayMs = owner.Definition.OffDelayMs;
            // Copied into a new list because ReferencedChannelIds on the judge reflects the
            // channel list at the time it is read.
            referencedChannelIds = [.. owner.ReferencedChannelIds];
            observationId = owner.ObservationId;
            observationStartedAt = owner.ObservationStartedAt;
            observationReason = owner.ObservationReason;
        }

        public OccurrenceEventKind Kind => kind;

        public IReadOnlyList<string> AffectedIdentifiers => affectedIdentifiers;

        public Guid OccurrenceId => occurrenceId;

        public string OccurrenceName => occurrenceName;

        public string DefinitionMessage => occurrenceMessage;

        public OccurrenceSeverity Severity => occurrenceSeverity;

        public string Condition => condition;

        public int OnDelayMs => onDelayMs;

        public int OffDelayMs => offDelayMs;

        public IReadOnlyList<Guid> ReferencedChannelIds => referencedChannelIds;

        public Guid ObservationId => observationId;

        public long ObservationSequence => observationSequence;

        public DateTimeOffset ObservationStartedAt => observationStartedAt;

        public OccurrenceObservationReason ObservationReason => observationReason;

        internal OccurrenceJudge Owner => owner;

        internal JudgeSnapshot Before => before;

        /// <summary>
        /// Settable so Commit can store the final state after the transition has been added to the
        /// batch.
        /// </summary>
        internal JudgeSnapshot After
        {
            get => after;
            set => after = value;
        }
    }

    /// <summary>
    /// Full mutable state of a judge, used as Before and After of transitions and as the source of
    /// observation snapshots.
    /// </summary>
    internal sealed record JudgeSnapshot(
        JudgeConditionState ConditionState,
        JudgeAvailability AvailabilityState,
        DateTimeOffset? PendingSince,
        bool? PendingTarget,
        IReadOnlyList<string> OutageIdentifiers,
        DateTimeOffset? ActiveSince,
        string? ActiveOccurrenceName,
        string? ActiveMessage,
        OccurrenceSeverity? ActiveSeverity);
}
