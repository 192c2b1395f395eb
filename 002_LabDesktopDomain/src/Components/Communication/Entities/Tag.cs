using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>
/// One signal point of a device. Only the fields that belong to the device's driver are used; the
/// address (<see cref="Address"/>) is the canonical form the driver's tag address builds from them.
/// Each enum is stored by member name.
/// </summary>
public sealed class Tag
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DeviceId { get; set; }
    public Device? Device { get; set; }
    public required string Name { get; set; }
    public string? Alias { get; set; }
    public string Address { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public TagAccessType AccessType { get; set; }
    public OpcUaDataType OpcUaType { get; set; }
    public string? EngineeringUnit { get; set; }

    /// <summary>A tag interval of zero or less falls back to the device interval.</summary>
    public int PollingIntervalMs { get; set; }

    /// <summary>The scaling stage: engineering = raw × factor + offset, when enabled.</summary>
    public bool ScaleEnabled { get; set; }
    public double ScaleFactor { get; set; } = 1.0;
    public double ScaleOffset { get; set; }

    /// <summary>The calibration stage, after scaling: calibrated = scaled × factor + offset, when enabled.</summary>
    public bool CalibrationEnabled { get; set; }
    public double CalibrationFactor { get; set; } = 1.0;
    public double CalibrationOffset { get; set; }

    /// <summary>The limit stage: a value outside [<see cref="MinValue"/>, <see cref="MaxValue"/>] meets <see cref="LimitAction"/>.</summary>
    public bool LimitsEnabled { get; set; }
    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100.0;

    /// <summary>The rounding stage: the value rounded to <see cref="Decimals"/> places, when enabled.</summary>
    public bool DecimalsEnabled { get; set; }
    public int Decimals { get; set; }

    public double NaNReplacement { get; set; }
    public double ReadFailureReplacement { get; set; }

    /// <summary>A Boolean tag whose value reads inverted.</summary>
    public bool InvertBool { get; set; }
    public int? SubstringStart { get; set; }
    public int? SubstringLength { get; set; }

    public SimulatedSignalKind? SignalKind { get; set; }
    public LimitAction LimitAction { get; set; }
    public NaNAction NaNAction { get; set; }
    public ReadFailureAction ReadFailureAction { get; set; }

    public ModbusRegisterEntity? ModbusEntity { get; set; }
    public int? ModbusRegister { get; set; }

    /// <summary>The explicit count of registers or bytes on the wire; null derives it from the type.</summary>
    public int? WireQuantity { get; set; }
    public int Length { get; set; }

    public S7TargetArea? S7Target { get; set; }
    public S7StringType? S7TextType { get; set; }
    public int? S7DbNumber { get; set; }
    public int? S7StartByte { get; set; }
    public int? S7BitPosition { get; set; }
    public int? S7MaxLength { get; set; }
    public bool? MostSignificantByte { get; set; }
    public bool? MostSignificantWord { get; set; }

    public BacnetObjectKind? BacnetObjectType { get; set; }
    public uint? BacnetInstance { get; set; }
    public int? EipPath { get; set; }
    public int? OcppConnector { get; set; }
    public string? JsonPointer { get; set; }
    public string? GatewayKey { get; set; }

    public int? MatterEndpoint { get; set; }
    public uint? MatterCluster { get; set; }
    public int? MatterAttribute { get; set; }

    public int? LoRaChannel { get; set; }
    public int? LoRaLppType { get; set; }
    public string? LoRaBitMask { get; set; }
    public double? LoRaMultiplier { get; set; }

    public string? MqttValuePath { get; set; }
    public string? MqttCommandTopic { get; set; }
    public string? MqttPayloadTemplate { get; set; }

    public GenericTagMode? GenericMode { get; set; }
    public string? GenericRequest { get; set; }
    public string? GenericAcknowledgement { get; set; }
    public GenericMessageFilter? GenericFilter { get; set; }
    public string? GenericFilterText { get; set; }
    public GenericExtraction? GenericExtraction { get; set; }
    public int? GenericStart { get; set; }
    public int? GenericLength { get; set; }
    public string? GenericSeparator { get; set; }
    public int? GenericField { get; set; }
    public string? GenericPattern { get; set; }
    public bool? GenericDecimalComma { get; set; }
    public string? GenericWriteTemplate { get; set; }

    public int? ScpiField { get; set; }
    public string? ScpiWriteCommand { get; set; }

    public DaqmxMeasurement? DaqmxMeasurement { get; set; }
    public double? DaqmxMinimum { get; set; }
    public double? DaqmxMaximum { get; set; }
    public DaqmxTerminalConfiguration? DaqmxTerminal { get; set; }
    public DaqmxThermocoupleType? DaqmxThermocouple { get; set; }
    public DaqmxCjcSource? DaqmxCjcSource { get; set; }
    public double? DaqmxCjcTemperature { get; set; }
    public DaqmxShuntLocation? DaqmxShunt { get; set; }
    public double? DaqmxShuntOhms { get; set; }
    public DaqmxEdge? DaqmxEdge { get; set; }
    public DaqmxCountDirection? DaqmxCountDirection { get; set; }
    public long? DaqmxInitialCount { get; set; }
    public string? DaqmxCounterTerminal { get; set; }

    public FileTagSource? FileSource { get; set; }
    public FileRowSelector? FileRow { get; set; }
    public int? FileRowNumber { get; set; }
    public string? FileKeyColumn { get; set; }
    public string? FileMatchText { get; set; }
    public FileWriteMode? FileWriteMode { get; set; }
    public string? FileLineTemplate { get; set; }

    public DatabaseTagSource? DatabaseSource { get; set; }
    public string? DatabaseTable { get; set; }
    public DatabaseRowSelector? DatabaseRow { get; set; }
    public string? DatabaseKeyColumn { get; set; }
    public string? DatabaseKeyValue { get; set; }
    public string? DatabaseDateColumn { get; set; }
    public string? DatabaseQuery { get; set; }
    public DatabaseWriteMode? DatabaseWriteMode { get; set; }
    public string? DatabaseCommand { get; set; }

    /// <summary>
    /// The path a discovery found the point under, when it differs from the name it was offered as; kept in memory
    /// only, for the scan's list to show.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string? DiscoveredPath { get; set; }

    /// <summary>The latest reading, kept in memory only.</summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public TagReading Reading { get; private set; } = TagReading.Empty;

    public object? Value => Reading.Raw;
    public bool Good => Reading.Good;

    /// <summary>Takes the next reading the driver delivered.</summary>
    public void ApplyReading(object? raw, bool good, DateTimeOffset? source, DateTimeOffset? application) =>
        Reading = Reading.Next(raw, good, source, application);

    /// <summary>Whether the latest reading was good: the tag's source is answering.</summary>
    public bool IsCommunicating() => Reading.Good;

    /// <summary>The latest reading after scaling; null when it is not a number.</summary>
    public double? ValueScaled => Snapshot().ValueScaled;

    /// <summary>The latest reading after scaling and calibration; null when it is not a number.</summary>
    public double? ValueCalibrated => Snapshot().ValueCalibrated;

    /// <summary>
    /// The type of the value the tag presents: Double for a numeric tag whose scaling or
    /// calibration is on (the stages work in doubles), else the point's own type.
    /// </summary>
    public OpcUaDataType EngineeringType =>
        (ScaleEnabled || CalibrationEnabled) && IsNumeric(OpcUaType) ? OpcUaDataType.Double : OpcUaType;

    /// <summary>The limits a written value is held within; false when the tag keeps none.</summary>
    public bool TryGetWriteLimits(out double min, out double max)
    {
        min = MinValue;
        max = MaxValue;
        return LimitsEnabled && IsNumeric(OpcUaType) && min <= max;
    }

    /// <summary>
    /// The raw value that presents as <paramref name="engineering"/>: calibration, then scaling
    /// undone, and a Boolean inverted back. A factor of zero cannot be undone and gives NaN.
    /// </summary>
    public object? ReverseToRaw(object? engineering)
    {
        if (engineering is bool flag)
            return InvertBool ? !flag : flag;
        if (!(ScaleEnabled || CalibrationEnabled) || !IsNumeric(OpcUaType) || ValueConversion.ToReal(engineering) is not { } value)
            return engineering;
        if (CalibrationEnabled)
            value = CalibrationFactor == 0 ? double.NaN : (value - CalibrationOffset) / CalibrationFactor;
        if (ScaleEnabled)
            value = ScaleFactor == 0 ? double.NaN : (value - ScaleOffset) / ScaleFactor;
        return value;
    }

    /// <summary>
    /// How long past its due time a reading may arrive before its point counts as silent: the slack a
    /// poll, a transport retry and the delivery to the station take on top of the poll interval.
    /// </summary>
    public static readonly TimeSpan ReadingSilenceMargin = TimeSpan.FromSeconds(5);

    /// <summary>A raw value in the point's own type, or null when it does not fit it.</summary>
    public object? CoerceForWrite(object raw) => ValueConversion.CoerceToOpcUaTypeForWrite(raw, OpcUaType);

    /// <summary>
    /// The latest reading taken through the tag's chain — raw, scaled, calibrated, limited,
    /// rounded — with the read-failure and NaN substitutions applied.
    /// </summary>
    public TagSnapshot Snapshot()
    {
        var reading = Reading;
        var substitution = ValueSubstitution.None;
        object? raw = reading.Raw;
        if (!reading.Good)
        {
            switch (ReadFailureAction)
            {
                case ReadFailureAction.HoldLastGood when reading.LastGoodRaw is not null:
                    raw = reading.LastGoodRaw;
                    substitution = ValueSubstitution.LastGoodHeld;
                    break;
                case ReadFailureAction.Replace:
                    raw = ReadFailureReplacement;
                    substitution = ValueSubstitution.ReadFailureReplaced;
                    break;
                default:
                    return TagSnapshot.Empty with { ValueObject = reading.Raw, ValueRaw = reading.Raw, Reading = reading };
            }
        }

        if (raw is bool flag && InvertBool)
            raw = !flag;
        if (!IsNumeric(OpcUaType) || ValueConversion.ToReal(raw) is not { } number)
            return Project(reading.Raw, raw, null, null, null, null, raw, true, substitution, reading);

        if (double.IsNaN(number) && NaNAction == NaNAction.Replace)
        {
            number = NaNReplacement;
            substitution = ValueSubstitution.NaNReplaced;
        }

        var scaled = ScaleEnabled ? number * ScaleFactor + ScaleOffset : number;
        var calibrated = CalibrationEnabled ? scaled * CalibrationFactor + CalibrationOffset : scaled;
        double? limited = calibrated;
        var good = true;
        if (LimitsEnabled && (calibrated < MinValue || calibrated > MaxValue))
        {
            var clamped = Math.Clamp(calibrated, Math.Min(MinValue, MaxValue), Math.Max(MinValue, MaxValue));
            limited = LimitAction switch
            {
                LimitAction.Clamp or LimitAction.ErrorAndClamp => clamped,
                LimitAction.NaN => double.NaN,
                _ => null,
            };
            good = LimitAction is LimitAction.Clamp or LimitAction.NaN;
        }

        double? rounded = limited is { } l && DecimalsEnabled && double.IsFinite(l)
            ? Math.Round(l, Math.Clamp(Decimals, 0, 15), MidpointRounding.AwayFromZero)
            : limited;
        object? value = rounded is not { } presented ? null
            : ScaleEnabled || CalibrationEnabled || DecimalsEnabled || substitution != ValueSubstitution.None || presented != number ? presented
            : raw;
        return Project(reading.Raw, raw, scaled, calibrated, limited, rounded, value, good, substitution, reading);
    }

    private static TagSnapshot Project(object? valueObject, object? valueRaw, double? scaled, double? calibrated,
        double? limited, double? rounded, object? value, bool good, ValueSubstitution substitution, TagReading reading) =>
        new(valueObject, valueRaw, scaled, calibrated, limited, rounded, value, good && value is not null, reading.Good,
            false, substitution, reading.SourceTimestamp, reading.ApplicationTimestamp, reading);

    private static bool IsNumeric(OpcUaDataType type) => type is OpcUaDataType.SByte or OpcUaDataType.Byte
        or OpcUaDataType.Int16 or OpcUaDataType.UInt16 or OpcUaDataType.Int32 or OpcUaDataType.UInt32
        or OpcUaDataType.Int64 or OpcUaDataType.UInt64 or OpcUaDataType.Float or OpcUaDataType.Double;

    /// <summary>The value the tag presents at the end of its pipeline, as a real number; null when it is not one.</summary>
    public double? ValueToReal() => ValueConversion.ToReal(Snapshot().Value);

    /// <summary>
    /// Works out the straight line that carries the two values read at <paramref name="stage"/> (with the stage as
    /// it is now) onto the two expected values: that line is the correction, and the stage's factor and offset with
    /// the correction laid over them are the candidate. A disabled stage counts as factor 1 and offset 0.
    /// </summary>
    public bool TryCalculateTwoPointCorrection(
        NumericTransformStage stage,
        double expected1,
        double read1,
        double expected2,
        double read2,
        out TwoPointCorrection correction,
        out TwoPointCorrectionFailure failure)
    {
        (failure, correction) = Check();
        return failure == TwoPointCorrectionFailure.None;

        (TwoPointCorrectionFailure, TwoPointCorrection) Check()
        {
            if (stage is not (NumericTransformStage.Scale or NumericTransformStage.Calibration))
                return (TwoPointCorrectionFailure.UnsupportedStage, default);
            if (!IsNumeric(OpcUaType))
                return (TwoPointCorrectionFailure.NonNumericTag, default);
            if (!double.IsFinite(expected1) || !double.IsFinite(read1)
                || !double.IsFinite(expected2) || !double.IsFinite(read2))
                return (TwoPointCorrectionFailure.NonFinitePoint, default);
            if (expected1 == expected2)
                return (TwoPointCorrectionFailure.ExpectedValuesEqual, default);
            var expectedSpan = expected2 - expected1;
            var readSpan = read2 - read1;
            if (!double.IsFinite(expectedSpan) || !double.IsFinite(readSpan))
                return (TwoPointCorrectionFailure.DifferenceOverflow, default);
            // Readings closer than a few units in the last place of the larger one cannot be told apart.
            if (Math.Abs(readSpan) <= 4 * double.Epsilon
                || Math.Abs(readSpan) <= Math.Max(Math.Abs(read1), Math.Abs(read2)) * 1e-12)
                return (TwoPointCorrectionFailure.ReadValuesIndistinguishable, default);
            var (enabled, baseFactor, baseOffset) = stage == NumericTransformStage.Scale
                ? (ScaleEnabled, ScaleFactor, ScaleOffset)
                : (CalibrationEnabled, CalibrationFactor, CalibrationOffset);
            if (!enabled)
                (baseFactor, baseOffset) = (1d, 0d);
            else if (!double.IsFinite(baseFactor) || !double.IsFinite(baseOffset) || baseFactor == 0d)
                return (TwoPointCorrectionFailure.CurrentStageInvalid, default);
            var correctionFactor = expectedSpan / readSpan;
            var correctionOffset = expected1 - correctionFactor * read1;
            if (!double.IsFinite(correctionFactor) || !double.IsFinite(correctionOffset))
                return (TwoPointCorrectionFailure.CorrectionOverflow, default);
            var candidateFactor = correctionFactor * baseFactor;
            var candidateOffset = correctionFactor * baseOffset + correctionOffset;
            if (!double.IsFinite(candidateFactor) || !double.IsFinite(candidateOffset))
                return (TwoPointCorrectionFailure.CandidateOverflow, default);
            if (candidateFactor == 0d || !double.IsFinite(1d / candidateFactor))
                return (TwoPointCorrectionFailure.CandidateNotInvertible, default);
            return (TwoPointCorrectionFailure.None, new TwoPointCorrection(stage, enabled, baseFactor, baseOffset,
                correctionFactor, correctionOffset, candidateFactor, candidateOffset));
        }
    }

    /// <summary>Whether a failed read of a <paramref name="type"/> point may be replaced by the numeric replacement value.</summary>
    public static bool ReadFailureReplacementApplies(OpcUaDataType type) => IsNumeric(type);

    /// <summary>Whether a read-failure policy applies to a point of this access: only to points that are read.</summary>
    public static bool ReadFailurePolicyApplies(TagAccessType access) => access != TagAccessType.WriteOnly;

    /// <summary>
    /// Carries the readings of the tag this one replaces, when it is the same point (same Id);
    /// true when something was carried.
    /// </summary>
    public bool ContinueReadingOf(Tag predecessor)
    {
        ArgumentNullException.ThrowIfNull(predecessor);
        if (predecessor.Id != Id || ReferenceEquals(predecessor, this))
            return false;
        Reading = predecessor.Reading;
        return true;
    }

    public Tag()
    {
    }

    /// <summary>
    /// A copy of every setting of <paramref name="source"/> under a fresh Id, attached to no device
    /// instance and without a reading.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public Tag(Tag source)
    {
        ArgumentNullException.ThrowIfNull(source);
        foreach (var property in CopiedSettings)
            property.SetValue(this, property.GetValue(source));
    }

    /// <summary>The settings the copy constructor carries: every public settable property but Id and Device.</summary>
    private static readonly System.Reflection.PropertyInfo[] CopiedSettings = typeof(Tag).GetProperties()
        .Where(property => property.SetMethod is { IsPublic: true }
                           && property.Name is not (nameof(Id) or nameof(Device)))
        .ToArray();

    /// <summary>A copy with the same Id and fields and no reading, detached from any device instance.</summary>
    public Tag CreateDetachedCopy()
    {
        var copy = (Tag)MemberwiseClone();
        copy.Device = null;
        copy.Reading = TagReading.Empty;
        return copy;
    }
}
