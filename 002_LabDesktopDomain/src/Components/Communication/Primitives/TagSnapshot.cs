namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// One consistent point in a tag's transformation chain. The chain's successive stages are kept here:
/// raw → scaled → calibrated → limited → rounded → value, so any of them can be read back without recomputing.
/// The snapshot also carries the value-level Quality, Freshness and (when the process supplied one) the process
/// timestamps.
/// </summary>
public sealed record TagSnapshot
{
    /// <summary>
    /// Baseline for a tag that has produced nothing: no stage values, not good, not communicating,
    /// no substitution and no timestamps.
    /// </summary>
    public static TagSnapshot Empty { get; } = new(
        ValueObject: null,
        ValueRaw: null,
        ValueScaled: null,
        ValueCalibrated: null,
        ValueLimited: null,
        ValueRounded: null,
        Value: null,
        Good: false,
        Communicating: false,
        LimitFault: false,
        Substitution: ValueSubstitution.None,
        SourceTimestamp: null,
        ApplicationTimestamp: null,
        Reading: TagReading.Empty);

    /// <summary>
    /// Parameters are in the same order as the Deconstruct outputs, so positional construction and
    /// deconstruction line up; keep the two lists in step when adding a stage.
    /// </summary>
    public TagSnapshot(object? ValueObject, object? ValueRaw, double? ValueScaled, double? ValueCalibrated,
        double? ValueLimited, double? ValueRounded, object? Value, bool Good, bool Communicating,
        bool LimitFault, ValueSubstitution Substitution, DateTimeOffset? SourceTimestamp,
        DateTimeOffset? ApplicationTimestamp, TagReading Reading)
    {
        this.ValueObject = ValueObject;
        this.ValueRaw = ValueRaw;
        this.ValueScaled = ValueScaled;
        this.ValueCalibrated = ValueCalibrated;
        this.ValueLimited = ValueLimited;
        this.ValueRounded = ValueRounded;
        this.Value = Value;
        this.Good = Good;
        this.Communicating = Communicating;
        this.LimitFault = LimitFault;
        this.Substitution = Substitution;
        this.SourceTimestamp = SourceTimestamp;
        this.ApplicationTimestamp = ApplicationTimestamp;
        this.Reading = Reading;
    }

    /// <summary>The value as a source produced it, before any numeric transformation.</summary>
    public object? ValueObject { get; init; }

    /// <summary>The source-visible unscaled representation.</summary>
    public object? ValueRaw { get; init; }

    /// <summary>
    /// Numeric stages in chain order: scaled, then calibrated, then limited, then rounded. Each is
    /// null when that stage produced no number.
    /// </summary>
    public double? ValueScaled { get; init; }
    public double? ValueCalibrated { get; init; }
    public double? ValueLimited { get; init; }
    public double? ValueRounded { get; init; }

    /// <summary>The representation that is available and current for the consumer.</summary>
    public object? Value { get; init; }

    /// <summary>Value-level quality.</summary>
    public bool Good { get; init; }

    /// <summary>Value-level freshness.</summary>
    public bool Communicating { get; init; }

    /// <summary>Whether a numeric limit source failed. Not substitution and not quality.</summary>
    public bool LimitFault { get; init; }

    /// <summary>Where the visible value came from, when it is not a fresh projection.</summary>
    public ValueSubstitution Substitution { get; init; }

    /// <summary>True while the visible value is a substitution rather than the tag's own latest value.</summary>
    public bool IsSubstituted => Substitution != ValueSubstitution.None;

    /// <summary>
    /// Null when the process supplied no timestamp; Empty leaves both null.
    /// </summary>
    public DateTimeOffset? SourceTimestamp { get; init; }
    public DateTimeOffset? ApplicationTimestamp { get; init; }

    /// <summary>
    /// Passes through to Reading, so it changes only when a new snapshot carries a different
    /// Reading.
    /// </summary>
    public bool WentSilent => Reading.WentSilent;

    public TagReading Reading { get; init; }

    /// <summary>
    /// Typed reads use only Value, never the earlier stages, so a substituted value is what gets
    /// converted.
    /// </summary>
    public bool? ValueToBool() => ValueConversion.ToBool(Value);

    public long? ValueToInteger() => ValueConversion.ToInteger(Value);
    public double? ValueToReal() => ValueConversion.ToReal(Value);
    public string? ValueToString() => ValueConversion.ToText(Value);
    public DateTimeOffset? ValueToDateTime() => ValueConversion.ToDateTime(Value);

    /// <summary>
    /// Hand-written because the primary constructor is explicit; a record with a normal constructor
    /// gets no generated Deconstruct.
    /// </summary>
    public void Deconstruct(out object? ValueObject, out object? ValueRaw, out double? ValueScaled,
        out double? ValueCalibrated, out double? ValueLimited, out double? ValueRounded, out object? Value,
        out bool Good, out bool Communicating, out bool LimitFault, out ValueSubstitution Substitution,
        out DateTimeOffset? SourceTimestamp, out DateTimeOffset? ApplicationTimestamp, out TagReading Reading)
    {
        ValueObject = this.ValueObject;
        ValueRaw = this.ValueRaw;
        ValueScaled = this.ValueScaled;
        ValueCalibrated = this.ValueCalibrated;
        ValueLimited = this.ValueLimited;
        ValueRounded = this.ValueRounded;
        Value = this.Value;
        Good = this.Good;
        Communicating = this.Communicating;
        LimitFault = this.LimitFault;
        Substitution = this.Substitution;
        SourceTimestamp = this.SourceTimestamp;
        ApplicationTimestamp = this.ApplicationTimestamp;
        Reading = this.Reading;
    }
}
