using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions
{
    /// <summary>
    /// A timed recipe segment describes one leg of a temporal recipe: its kind, its duration, and the setpoint targets
    /// written while it is active.
    /// </summary>
    public sealed class RecipeSegment
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RecipeSegment"/> class with a new identifier.
        /// </summary>
        public RecipeSegment() { }

        /// <summary>
        /// Initializes a new detached segment for an in-memory working copy.
        /// </summary>
        public RecipeSegment(RecipeSegment source)
        {
            // Targets are not copied and Id is fresh; unlike the sibling copy constructors, this
            // one carries no SetsRequiredMembers.
            ArgumentNullException.ThrowIfNull(source);

            Order = source.Order;
            Kind = source.Kind;
            DurationMs = source.DurationMs;
            TimeCounting = source.TimeCounting;
            FailureActionOverride = source.FailureActionOverride;
        }

        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid RecipeId { get; set; }
        public Recipe? Recipe { get; set; }
        public int Order { get; set; }
        public SegmentKind Kind { get; set; }
        public int DurationMs { get; set; }

        /// <summary>
        /// How this segment's time is counted.
        /// </summary>
        public SegmentTimeCounting TimeCounting { get; set; }

        /// <summary>
        /// The override of the owning recipe's failure action in this segment, or <see langword="null"/> to inherit
        /// <see cref="Recipe.FailureAction"/>.
        /// </summary>
        public RecipeFailureAction? FailureActionOverride { get; set; }
        public ICollection<RecipeSegmentTarget> Targets { get; set; } = [];

        /// <summary>
        /// A negative DurationMs reads as zero; the stored value itself is left unchanged.
        /// </summary>
        public TimeSpan Duration => TimeSpan.FromMilliseconds(Math.Max(0, DurationMs));

        /// <summary>
        /// Changes the segment's kind, resetting the time counting to the one the new kind starts with.
        /// </summary>
        public void ChangeKind(SegmentKind kind)
        {
            // Re-selecting the same kind keeps any time counting the user has chosen instead of
            // resetting it.
            if (Kind == kind)
                return;

            Kind = kind;
            TimeCounting = kind.BornTimeCounting();
        }
    }
}
