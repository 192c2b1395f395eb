/*
 * Private nested types that support ProcessService's stop-interlock handling. A signature pairs a
 * model's interlock-enabled flag with the source it uses for one unit. A mutable per-unit state
 * records status, latching, trip time and pending trip events. An input snapshot compares the
 * arguments of a later call against the stored ones, and small value records carry source
 * readings, status changes and pending trips.
 */
using System.Globalization;
using Admission;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace ProcessRuntime;

internal sealed partial class ProcessService :
    IProcessService,
    IRuntimeProcessLifecycle,
    IOccurrenceEpisodeReader,
    IOccurrenceWatcher,
    IAsyncDisposable
{
    private readonly record struct InterlockSignature
    {
        public InterlockSignature(
            bool Enabled,
            StopInterlockSource Source)
        {
            this.Enabled = Enabled;
            this.Source = Source;
        }

        public bool Enabled { get; init; }
        public StopInterlockSource Source { get; init; }

        /// <summary>
        /// Takes the enabled flag from the model and asks the model for the interlock source of
        /// this specific unit.
        /// </summary>
        public static InterlockSignature Create(
            ProcessModel model,
            Unit unit)
        {
            return new InterlockSignature(
                model.StopInterlockEnabled,
                model.StopInterlockSourceFor(unit));
        }

        /// <summary>
        /// When the enabled flags differ, the result is false without consulting the sources. When
        /// they agree, the result is whatever SameObservation reports for the two sources.
        /// </summary>
        public bool MatchesObservation(InterlockSignature other)
        {
            if (Enabled == other.Enabled)
                return Source.SameObservation(other.Source);

            return false;
        }
    }

    /// <summary>
    /// This is a class rather than a struct, so a StatusChange holding it refers to the same live
    /// instance and does not hold a copy.
    /// </summary>
    private sealed class InterlockState
    {
        public required InterlockSignature Signature { get; set; }
        public required StopInterlockStatus Status { get; set; }
        public bool HasSeenGood { get; set; }
        public bool Latched { get; set; }
        public bool LatchPersisted { get; set; }
        public DateTimeOffset? TrippedAt { get; set; }
        public bool PendingTripEvent { get; set; }
        public StopInterlockStatus? PendingSourceSafeStatus { get; set; }
        public DateTimeOffset LastJournaledAt { get; set; }
    }

    private sealed record InterlockBlockInputs(
        IReadOnlyList<ProcessModel> Models,
        IReadOnlyList<Device> Devices,
        CultureInfo Culture,
        IReadOnlyList<Guid> BlockingUnits,
        IReadOnlyList<Guid> RunOwners,
        IReadOnlyDictionary<string, VariableDefinition> Variables)
    {
        public bool Matches(
            IReadOnlyList<ProcessModel> models,
            IReadOnlyList<Device> devices,
            CultureInfo culture,
            IReadOnlyList<Guid> blockingUnits,
            IReadOnlyList<Guid> runOwners,
            ILogicVariableRegistry variableRegistry)
        {
            // Models, devices and culture are compared by reference, so a new list with identical
            // contents still counts as a mismatch. The two Guid lists are compared element by
            // element.
            return ReferenceEquals(Models, models)
                && ReferenceEquals(Devices, devices)
                && ReferenceEquals(Culture, culture)
                && SameGuids(BlockingUnits, blockingUnits)
                && SameGuids(RunOwners, runOwners)
                && MatchesVariables(variableRegistry);
        }

        /// <summary>
        /// Every stored key must still resolve to the very same definition instance. Keys that are
        /// absent from Variables are never checked, and an empty map always matches.
        /// </summary>
        private bool MatchesVariables(
            ILogicVariableRegistry variableRegistry)
        {
            foreach ((string variableKey, VariableDefinition definition)
                in Variables)
            {
                if (!ReferenceEquals(
                        variableRegistry.ResolveVariableByKey(variableKey),
                        definition))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The comparison is order-sensitive: [a, b] against [b, a] fails at index 0 even though
        /// both lists hold the same Guids.
        /// </summary>
        private static bool SameGuids(
            IReadOnlyList<Guid> left,
            IReadOnlyList<Guid> right)
        {
            if (left.Count != right.Count)
                return false;

            for (int i = 0; i < left.Count; i++)
            {
                if (left[i] != right[i])
                    return false;
            }

            return true;
        }
    }

    private readonly record struct InterlockInputs(
        string SourceName,
        bool? Value,
        bool QualityGood)
    {
        /// <summary>
        /// A fresh reading for the named source has no value and quality flagged as not good until
        /// a real sample arrives.
        /// </summary>
        public static InterlockInputs ForSource(string sourceName)
            => new(sourceName, default, false);
    }

    private readonly record struct StatusChange(
        InterlockState Runtime,
        StopInterlockStatus Status);

    private readonly partial record struct PendingTripRecord(
        ProcessModel Model,
        Unit Unit,
        StopInterlockStatus? Status,
        bool PersistLatch,
        bool PublishTrip,
        StopInterlockStatus? PendingSourceSafeStatus);
}
