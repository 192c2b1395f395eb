using System.Diagnostics.CodeAnalysis;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions
{
    /// <summary>
    /// A setup recipe of a specific Process Model. A recipe is what an operator later selects and runs against the
    /// bound Machine; after selection the application writes the <b>Setpoints</b> channels
    /// (<see cref="ChannelRole.Setpoint"/>).
    ///
    /// Its setpoints fall into two buckets: <see cref="OrderedSetpoints"/> with
    /// <see cref="RecipeSetpoint.IsFinalization"/> false and <see cref="FinalizationSetpoints"/> with it true, each
    /// ordered by <see cref="RecipeSetpoint.Order"/>. <see cref="FailureAction"/> tells what happens on failure.
    ///
    /// Temporal recipes also carry ordered <see cref="RecipeSegment"/> ramps and soaks (<see cref="OrderedSegments"/>).
    /// </summary>
    public sealed class Recipe
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Recipe"/> class with a new identifier.
        /// </summary>
        public Recipe() { }

        /// <summary>
        /// Initializes a new detached recipe for an in-memory working copy.
        /// </summary>
        [SetsRequiredMembers]
        public Recipe(Recipe source)
        {
            ArgumentNullException.ThrowIfNull(source);

            // Setpoints and Segments are not copied; the new recipe starts with empty collections
            // and a fresh Id.
            Name = source.Name;
            Notes = source.Notes;
            Kind = source.Kind;
            FailureAction = source.FailureAction;
        }

        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ModelId { get; set; }
        public ProcessModel? Model { get; set; }
        public required string Name { get; set; }
        public string? Notes { get; set; }
        public RecipeKind Kind { get; set; }
        public RecipeFailureAction FailureAction { get; set; }
        public ICollection<RecipeSetpoint> Setpoints { get; set; } = [];
        public ICollection<RecipeSegment> Segments { get; set; } = [];

        /// <summary>
        /// The start bucket, in application order: every entry of <see cref="Setpoints"/> that is not a
        /// finalization row, ordered by <see cref="RecipeSetpoint.Order"/>.
        /// </summary>
        public IReadOnlyList<RecipeSetpoint> OrderedSetpoints
        {
            get
            {
                List<RecipeSetpoint> ordered = [];
                // OrderBy is stable, so setpoints with equal Order keep their collection order.
                ordered.AddRange(Setpoints.Where(s => !s.IsFinalization).OrderBy(s => s.Order));
                return ordered.AsReadOnly();
            }
        }

        /// <summary>
        /// The finalization bucket: every entry of <see cref="Setpoints"/> that is a finalization row, ordered by
        /// <see cref="RecipeSetpoint.Order"/>.
        /// </summary>
        public IReadOnlyList<RecipeSetpoint> FinalizationSetpoints
        {
            get
            {
                List<RecipeSetpoint> ordered = [];
                ordered.AddRange(Setpoints.Where(s => s.IsFinalization).OrderBy(s => s.Order));
                return ordered.AsReadOnly();
            }
        }

        /// <summary>
        /// The ordered time loops of a temporal setup, in application order.
        /// </summary>
        public IReadOnlyList<RecipeSegment> OrderedSegments
        {
            get
            {
                List<RecipeSegment> ordered = [];
                ordered.AddRange(Segments.OrderBy(s => s.Order));
                return ordered.AsReadOnly();
            }
        }

        /// <summary>
        /// Every Setpoint channel this recipe writes: for a temporal setup, the channels the targets of its non-soak
        /// segments drive, otherwise the start setpoints' channels; in both cases followed by the channels of the
        /// <see cref="FinalizationSetpoints"/>.
        /// </summary>
        public IEnumerable<Guid> WrittenChannelIds =>
            (Kind == RecipeKind.Temporal
                ? Segments.Where(segment => segment.Kind != SegmentKind.Soak)
                    .SelectMany(segment => segment.Targets.Select(target => target.ChannelId))
                : Setpoints.Where(s => !s.IsFinalization).Select(s => s.ChannelId))
            .Concat(Setpoints.Where(s => s.IsFinalization).Select(s => s.ChannelId))
            .Distinct();
    }

    /// <summary>
    /// One entry of a <see cref="Recipe"/>: a setpoint value for a single data channel of the defining Procedure,
    /// marked as either a start value or a finalization value.
    /// </summary>
    public sealed class RecipeSetpoint
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RecipeSetpoint"/> class with a new identifier.
        /// </summary>
        public RecipeSetpoint() { }

        /// <summary>
        /// Initializes a new detached setpoint for an in-memory working copy.
        /// </summary>
        [SetsRequiredMembers]
        public RecipeSetpoint(RecipeSetpoint source)
        {
            ArgumentNullException.ThrowIfNull(source);

            // ChannelId is not copied; the caller must bind the channel.
            Value = source.Value;
            IsFinalization = source.IsFinalization;
            Order = source.Order;
        }

        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid RecipeId { get; set; }
        public Recipe? Recipe { get; set; }
        public Guid ChannelId { get; set; }
        public ProcessChannel? Channel { get; set; }

        /// <summary>
        /// The textual literal of the setpoint value, parseable with <see cref="TryParseValue"/>.
        /// </summary>
        public required string Value { get; set; }

        /// <summary>
        /// Whether this setpoint belongs to the finalization bucket rather than the start bucket.
        /// </summary>
        public bool IsFinalization { get; set; }
        public int Order { get; set; }

        /// <summary>
        /// Parses <see cref="Value"/> as a literal of the given type.
        /// </summary>
        public bool TryParseValue(ApplicationDataType type, out object? value) => RecipeValues.TryParse(Value, type, out value);
    }

    /// <summary>
    /// The textual form of recipe setpoint values: literals of the target channel's application data type.
    /// </summary>
    public static class RecipeValues
    {
        /// <summary>
        /// Whether <paramref name="literal"/> is a literal of <paramref name="type"/>, invariantly parsed.
        /// </summary>
        public static bool TryParse(string literal, ApplicationDataType type, out object? value)
        {
            switch (type)
            {
                // bool.TryParse accepts "true" or "false" in any case, with surrounding
                // whitespace; the next case also lets "0" and "1" through.
                case ApplicationDataType.Bool when bool.TryParse(literal, out bool boolean):
                    value = boolean;
                    return true;
                case ApplicationDataType.Bool when literal is "0" or "1":
                    value = literal == "1";
                    return true;
                // Integers are read as 64-bit; a literal outside the long range fails rather than
                // wrapping.
                case ApplicationDataType.Integer when long.TryParse(literal, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long integer):
                    value = integer;
                    return true;
                // The invariant culture requires a '.' decimal point; "1,5" does not parse as 1.5.
                case ApplicationDataType.Real when double.TryParse(literal, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double real):
                    value = real;
                    return true;
                // Any text, including an empty string, is accepted for the String type.
                case ApplicationDataType.String:
                    value = literal;
                    return true;
                case ApplicationDataType.DateTime when System.DateTimeOffset.TryParse(literal, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out System.DateTimeOffset instant):
                    value = instant;
                    return true;
                // Reached on a failed parse and also on any data type without a case above.
                default:
                    value = null;
                    return false;
            }
        }
    }
}
