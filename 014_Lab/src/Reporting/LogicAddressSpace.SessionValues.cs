/*
 * Nested helpers of the logic address space that read live values for one unit and match units,
 * process models and quantity indicators against address segments. ProcessServiceHolder holds a
 * process service and a unit id, and each getter queries that service afresh on every read. The
 * getters return boxed values, or null when there is no active session or evaluation evidence, and
 * counts are widened to long. The matchers compare the segment form of a name ordinally with the
 * address's second segment or an expected name. IndicatorMapper reduces an indicator to its id,
 * name and first usable output unit.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Sessions;

namespace Reporting;

internal sealed partial class LogicAddressSpace : ILogicAddressSpace, IDisposable
{
    /// <summary>
    /// Laufzeitwerte einer Anlage: Session-Zustand und Auswertungsnachweis
    /// werden bei jedem Lesen neu über den Prozessdienst ermittelt.
    /// </summary>
    private sealed class ProcessServiceHolder
    {
        /// <summary>
        /// Both fields must be assigned before any getter runs, since every getter calls through
        /// ProcessService with UnitId.
        /// </summary>
        public IProcessService ProcessService;
        public Guid UnitId;

        internal object GetSessionState()
        {
            DaqSession? session = this.ProcessService.FindActiveSession(this.UnitId);
            // Uses the active session's state name first. Without a session, a busy unit reports
            // "Preparing" and any other unit reports "Idle", so this getter never yields null.
            return session?.State.ToString() ?? (this.ProcessService.IsUnitBusy(this.UnitId) ? "Preparing" : "Idle");
        }

        internal object GetIsRunning()
        {
            // A missing session reports false rather than null.
            return this.ProcessService.FindActiveSession(this.UnitId)?.IsRunning ?? false;
        }

        internal object GetIsBusy()
        {
            return this.ProcessService.IsUnitBusy(this.UnitId);
        }

        internal object GetVerdict()
        {
            // Evaluation evidence takes precedence over the session's own verdict. "None" appears
            // only when neither exists.
            return this.ProcessService.FindEvaluationEvidence(this.UnitId)?.Verdict.ToString()
                ?? this.ProcessService.FindActiveSession(this.UnitId)?.Verdict.ToString()
                ?? "None";
        }

        internal object? GetMode()
        {
            return this.ProcessService.FindActiveMode(this.UnitId)?.ToString();
        }

        internal object? GetSessionName()
        {
            return this.ProcessService.FindActiveSession(this.UnitId)?.Name;
        }

        internal object? GetSegmentIndex()
        {
            // The pattern treats a missing session and a missing segment index alike, and both
            // give null.
            if (this.ProcessService.FindActiveSession(this.UnitId)?.CurrentSegmentIndex is not { } segment)
            {
                return null;
            }

            // Indexes and counts are handed out as long, whatever their stored type.
            return (long)segment;
        }

        internal object? GetCycleIndex()
        {
            DaqSession? session = this.ProcessService.FindActiveSession(this.UnitId);
            if (session is null)
            {
                return null;
            }

            return (long)session.CurrentCycleIndex;
        }

        internal object? GetCycleCount()
        {
            DaqSession? session = this.ProcessService.FindActiveSession(this.UnitId);
            if (session is null)
            {
                return null;
            }

            return (long)session.CycleCount;
        }

        internal object? GetCycleProgress()
        {
            DaqSession? session = this.ProcessService.FindActiveSession(this.UnitId);
            // Only cyclic sessions report progress. A missing or non-cyclic session gives null.
            if (session is not { IsCyclic: true })
            {
                return null;
            }

            // Shown one higher than the stored index: CurrentCycleIndex 2 with CycleCount 5 yields
            // "3 / 5".
            return $"{session.CurrentCycleIndex + 1} / {session.CycleCount}";
        }

        internal object? GetFailedCycleCount()
        {
            DaqSession? session = this.ProcessService.FindActiveSession(this.UnitId);
            if (session is not { IsCyclic: true })
            {
                return null;
            }

            return (long)session.FailedCycleCount;
        }

        internal object? GetSamplesEvaluated()
        {
            // Each sample getter fetches the evidence on its own, so several counts read one after
            // another come from separate lookups.
            RunEvaluationEvidence? evidence = this.ProcessService.FindEvaluationEvidence(this.UnitId);
            if (evidence is null)
            {
                return null;
            }

            return (long)evidence.SamplesEvaluated;
        }

        internal object? GetSamplesOut()
        {
            RunEvaluationEvidence? evidence = this.ProcessService.FindEvaluationEvidence(this.UnitId);
            if (evidence is null)
            {
                return null;
            }

            return (long)evidence.SamplesOut;
        }

        internal object? GetSamplesUnavailable()
        {
            RunEvaluationEvidence? evidence = this.ProcessService.FindEvaluationEvidence(this.UnitId);
            if (evidence is null)
            {
                return null;
            }

            return (long)evidence.SamplesUnavailable;
        }

        internal object? GetSamplesInvalid()
        {
            RunEvaluationEvidence? evidence = this.ProcessService.FindEvaluationEvidence(this.UnitId);
            if (evidence is null)
            {
                return null;
            }

            return (long)evidence.SamplesInvalid;
        }

        internal object? GetDurationSeconds()
        {
            // Yields the duration's TotalSeconds as a double, or null when no session is active.
            return this.ProcessService.FindActiveSession(this.UnitId)?.Duration.TotalSeconds;
        }

        internal object? GetStartedAt()
        {
            DaqSession? session = this.ProcessService.FindActiveSession(this.UnitId);
            if (session is null)
            {
                return null;
            }

            return session.StartedAt;
        }
    }

    /// <summary>Vergleicht den Anlagennamen mit dem zweiten Adresssegment.</summary>
    private sealed class UnitSegmentMatcher
    {
        public LogicAddress Address;

        internal bool MatchesUnitName(Unit unit)
        {
            // Segments[1] is the second address segment, so the address must have at least two
            // segments. The comparison is ordinal and therefore case-sensitive.
            return string.Equals(TagAddressing.Segment(unit.Name), this.Address.Segments[1], StringComparison.Ordinal);
        }
    }

    /// <summary>Bildet einen Mengenanzeiger auf ID, Namen und produktive Ausgabeeinheit ab.</summary>
    private sealed class IndicatorMapper
    {
        public ProcessModel Model;
        public Func<QuantityIndicatorSource, string?>? OutputUnitSelector;

        internal (Guid, string, string) BuildIndicatorTuple(QuantityIndicator indicator)
        {
            // Both delegates are created on first use and cached through ??=. Because Select is
            // lazy, sources are resolved only until the first unit that passes the predicate. If
            // no source yields one, the result is the empty string.
            string content = indicator.Sources
                .Select(this.OutputUnitSelector ??= this.ResolveOutputUnit)
                .FirstOrDefault(DelegateCache2.NonBlankTextPredicate ??= DelegateCache2.Instance.HasNonWhitespaceText)
                ?? string.Empty;
            return (indicator.Id, indicator.Name, content);
        }

        internal string? ResolveOutputUnit(QuantityIndicatorSource source)
        {
            // Null when the model has no procedure with the source's ProcedureId.
            return this.Model.FindProcedure(source.ProcedureId)?.ProductiveOutputUnit;
        }
    }

    /// <summary>Filtert Anlagen nach dem zweiten Adresssegment.</summary>
    private sealed class UnitSegmentFilter
    {
        public LogicAddress Address;

        internal bool MatchesUnitSegment(Unit unit)
        {
            // Same ordinal comparison against the second segment as UnitSegmentMatcher.
            return string.Equals(TagAddressing.Segment(unit.Name), this.Address.Segments[1], StringComparison.Ordinal);
        }
    }

    /// <summary>Vergleicht den Prozessnamen mit dem erwarteten Segment.</summary>
    private sealed class ProcessNameMatcher
    {
        public string ExpectedName;

        internal bool MatchesModelName(ProcessModel model)
        {
            // Only the model name goes through TagAddressing.Segment, so ExpectedName must already
            // be in segment form.
            return string.Equals(TagAddressing.Segment(model.Name), this.ExpectedName, StringComparison.Ordinal);
        }
    }

    private static class DelegateCache
    {
        public static Func<string, string>? Normalizer;
    }
}
