using System.Diagnostics.CodeAnalysis;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions
{
    /// <summary>
    /// Setpoint value written to another channel while a temporal recipe segment is active.
    /// </summary>
    public sealed class RecipeSegmentTarget
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RecipeSegmentTarget"/> class with a new identifier.
        /// </summary>
        public RecipeSegmentTarget() { }

        /// <summary>
        /// Initializes a new detached target for an in-memory working copy.
        /// </summary>
        [SetsRequiredMembers]
        public RecipeSegmentTarget(RecipeSegmentTarget source)
        {
            ArgumentNullException.ThrowIfNull(source);

            // ChannelId is not copied; the caller must set it.
            Value = source.Value;
        }

        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid SegmentId { get; set; }
        public RecipeSegment? Segment { get; set; }
        public Guid ChannelId { get; set; }
        public ProcessChannel? Channel { get; set; }
        public required string Value { get; set; }
    }
}
