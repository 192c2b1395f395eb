/*
 * Gives the observer configuration struct value equality and deconstruction, and declares a small
 * mutable holder of two flags.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace ProcessRuntime;

internal sealed partial class ProcessService
{
    readonly partial struct AlwaysObserverConfiguration : IEquatable<AlwaysObserverConfiguration>
    {
        /// <summary>
        /// Hashes exactly the six fields that Equals compares, so configurations that are equal
        /// also hash alike.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(condition, onDelayMs, offDelayMs, armedMode, enabled, channelIdList);

        public override bool Equals(object? obj) =>
            obj is AlwaysObserverConfiguration other && Equals(other);

        /// <summary>
        /// The static string.Equals compares ordinally and case-sensitively, and treats two null
        /// strings as equal.
        /// </summary>
        public bool Equals(AlwaysObserverConfiguration other) =>
            string.Equals(condition, other.condition)
            && onDelayMs == other.onDelayMs
            && offDelayMs == other.offDelayMs
            && EqualityComparer<OccurrenceArmedMode>.Default.Equals(armedMode, other.armedMode)
            && enabled == other.enabled
            && string.Equals(channelIdList, other.channelIdList);

        /// <summary>
        /// The sixth value comes from the ReferencedChannelIds property, while equality and hashing
        /// use the channelIdList field.
        /// </summary>
        public void Deconstruct(out string condition, out int onDelayMs, out int offDelayMs, out OccurrenceArmedMode armedMode, out bool enabled, out string referencedChannelIds)
        {
            condition = Condition;
            onDelayMs = OnDelayMs;
            offDelayMs = OffDelayMs;
            armedMode = ArmedMode;
            enabled = Enabled;
            referencedChannelIds = ReferencedChannelIds;
        }
    }

    /// <summary>
    /// Both flags start false and change only through their setters.
    /// </summary>
    sealed class MaterializationState
    {
        public bool MaterializationSealed { get; set; }
        public bool PendingStopInterlockEnd { get; set; }
    }
}
