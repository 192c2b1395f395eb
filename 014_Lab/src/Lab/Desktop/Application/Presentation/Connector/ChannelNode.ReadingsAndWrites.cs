using System.Globalization;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ChannelNode
{
    /// The label of the source-timestamp row: the last attempt where the
    /// stamp belongs to an attempt rather than a captured value.
    public string SourceTimestampLabel(IStringLocalizer text)
    {
        // A null localizer fails here, before the readouts are computed.
        ArgumentNullException.ThrowIfNull(text);

        // The label follows the cached readouts, so it changes once the reading, the configuration
        // or the rendering style changes.
        return text[Readouts().SourceStampIsAttempt ? "Tag_LastAttempt" : "Tag_SourceTimestamp"];
    }

    public string? WriteText { get; set; }

    public bool WriteBool { get; set; }

    public DateTime WriteDate { get; set; }

    public string? WriteStatus { get; set; }

    public bool IsWriting { get; private set; }

    public void Apply(
        object? raw,
        bool isLive,
        DateTimeOffset? source,
        DateTimeOffset? application)
    {
        // With one flag the link is taken as good exactly when a value was read live; the overload
        // below keeps the two apart.
        Apply(raw, isLive, isLive, source, application);
    }

    /// Applies what one polling cycle established about a channel: its value
    /// and whether the link answered, carrying the last good reading forward.
    public void Apply(
        object? raw,
        bool isLive,
        bool communicationGood,
        DateTimeOffset? source,
        DateTimeOffset? application)
    {
        // The new snapshot takes over the last good reading from the one it replaces, so a failed
        // cycle can still be projected over the last value that got through.
        Apply(new ChannelReadingSnapshot(raw, isLive, communicationGood, source, application)
            .CarryingLastGoodFrom(LatestReading));
    }

    internal void Apply(ChannelReadingSnapshot reading)
    {
        // The snapshot is published with a volatile write before the error check, so readers on
        // other threads see the whole new reading and never a partial one.
        Volatile.Write(ref _latestReading, reading);

        // A recorded error clears once newer evidence arrives: a good value
        // applied after it, or, for an error that reported a read, a first
        // value read after it.
        var since = _errorRecordedAt;

        // Both tests are strict: evidence stamped at the same instant as the error leaves the
        // error in place.
        if (since is { } recorded
            && (reading.LastGoodApplicationTimestamp is { } evidence && evidence > recorded
                || _errorReportsARead && reading.AwaitingFirstValue
                && reading.ReadAt is { } readAt && readAt > recorded))
        {
            // The error clears to an empty string, not null.
            LastError = string.Empty;
        }
    }

    /// The timestamp readout, or the gap mark when there is none.
    private string FormatTimestampOrGap(DateTimeOffset? value)
    {
        return value is { } stamped
            ? DateTimeReadout.Timestamp(stamped, Localization)
            : "—";
    }

    /// Writes the entered value to the channel and reports how the write ended.
    public async Task WriteValueAsync(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A null value means nothing is sent: no writer, a write already running, or an entered
        // value that could not be turned into a write for this channel's type.
        var value = PrepareWrite(text);
        if (value is null)
            return;

        // IsWriting is set before the await and cleared in the finally, so a second call made
        // meanwhile sends nothing, and the flag drops back to false even when the write throws.
        IsWriting = true;
        WriteStatus = text["Tag_Writing"];

        try
        {
            WriteStatus = WriteResultText(await WriteRaw!(TagKey ?? string.Empty, value).ConfigureAwait(false), text);
        }
        finally
        {
            IsWriting = false;
        }
    }

    /// <summary>
    /// The value to send, or null when nothing should be written; each null path sets
    /// WriteStatus except when no writer is set or a write is already running.
    /// </summary>
    private object? PrepareWrite(IStringLocalizer text)
    {
        if (WriteRaw is null || IsWriting)
            return null;
        var entered = BuildWriteInput();
        if (entered is null)
        {
            WriteStatus = text["Tag_WriteNeedsValue"];
            return null;
        }
        var tag = CreatePipelinePreviewTag();
        var raw = tag.ReverseToRaw(entered);
        // The range message is shown only when the type has a known integer range; otherwise an
        // out-of-range value falls through to CoerceForWrite.
        if (ValueConversion.IsOutsideIntegerRange(raw, tag.OpcUaType) && ValueConversion.TryGetIntegerRange(tag.OpcUaType, out Int128 min, out Int128 max))
        {
            WriteStatus = text["Tag_WriteOutsideTypeRange", WriteText?.Trim() ?? string.Empty, tag.OpcUaType,
                min.ToString(CultureInfo.InvariantCulture), max.ToString(CultureInfo.InvariantCulture)];
            return null;
        }
        // A null from ReverseToRaw skips coercion and is reported as not converted.
        var value = raw is not null ? tag.CoerceForWrite(raw) : null;
        if (value is null)
            WriteStatus = text["Tag_WriteNotConverted"];
        return value;
    }

    /// The operator's account of how a setpoint write ended.
    internal static string WriteResultText(LogicWriteOutcome outcome, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // An Invalid outcome without a reason falls through to the generic failure text.
        return outcome.Status switch
        {
            LogicWriteStatus.Written => text["Tag_WriteWritten"],
            LogicWriteStatus.UnknownTag => string.IsNullOrWhiteSpace(outcome.Reason)
                ? text["Tag_WriteRefusedInUse"]
                : text["Tag_WriteRefusedReason", outcome.Reason],
            LogicWriteStatus.InvalidValue when !string.IsNullOrWhiteSpace(outcome.Reason) => outcome.Reason,
            LogicWriteStatus.NotWritable => text["Tag_WriteRefusedReadOnly"],
            LogicWriteStatus.RuntimeUnavailable => text["Tag_WriteRefusedNotRunning"],
            LogicWriteStatus.TypeMismatch => text["Tag_WriteRefusedType"],
            // The device's own reason is shown as it stands only in an English
            // interface; otherwise a coded refusal is worded in the UI language.
            LogicWriteStatus.DeviceRefused => SpeaksEnglish() && !string.IsNullOrWhiteSpace(outcome.Reason)
                ? text["Tag_WriteRefusedByDeviceReason", outcome.Reason.Trim().TrimEnd('.')]
                : outcome.CodedRefusal is { } refusal
                  && WriteRefusalReasonText.For(refusal, text) is { Length: > 0 } refusalText
                    ? text["Tag_WriteRefusedByDeviceReason", refusalText]
                    : text["Tag_WriteRefusedByDevice"],
            LogicWriteStatus.CommunicationUnavailable => text["Tag_WriteRefusedStopped"],
            LogicWriteStatus.Cancelled => text["Tag_WriteCancelled"],
            LogicWriteStatus.NoResponse => text["Tag_WriteNoResponse"],
            _ => text["Tag_WriteFailed"]
        };
    }

    /// <summary>
    /// Only the two-letter language counts, so any English region, such as en-GB or en-US, shows
    /// the device's reason as it stands.
    /// </summary>
    private static bool SpeaksEnglish() => string.Equals(
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "en", StringComparison.OrdinalIgnoreCase);

    private object? BuildWriteInput()
    {
        // A boolean or date editor takes precedence over the text box, whatever WriteText holds.
        if (ShowWriteBool)
        {
            return WriteBool;
        }

        if (ShowWriteDate)
        {
            return WriteDate;
        }

        // Blank text yields no input at all, rather than an empty string.
        if (string.IsNullOrWhiteSpace(WriteText))
        {
            return null;
        }

        // For example, "  12,5 " is passed on as "12,5", and numeric parsing then follows the
        // station's convention.
        var raw = WriteText.Trim();

        // Numeric inputs are read in the station's decimal convention; all
        // other text is passed on as entered.
        return IsNumeric ? StationDecimal.Take(raw, StationDecimal.Of(Localization)) : raw;
    }

    public void OnOpcUaTypeChanged()
    {
        // A type change can drop an action that only real types admit, so it is normalized right
        // away.
        LimitAction = NormalizeLimitAction(LimitAction, OpcUaType);

        // A NaN action only has meaning for numeric types, so it is reset to off for any other
        // type.
        if (!IsNumeric)
        {
            NaNAction = NaNAction.PassThrough;
        }

        // Assigning the normalized read-failure action clears a Replace that the new type can no
        // longer take.
        ReadFailureAction = NormalizedReadFailureAction;
        SnapSignalKind();

        if (IsModbus)
        {
            // The Modbus entity class is kept consistent with the new type and the current access.
            ModbusEntity = ModbusPointShape.ClassAfterTypeChange(ModbusEntity, OpcUaType, AccessType);
        }
    }

    public void OnAccessTypeChanged()
    {
        SnapSignalKind();

        // The entity class is reshaped only when the new access allows writing.
        if (IsModbus && CanWrite)
        {
            ModbusEntity = ModbusPointShape.ClassAfterAccessChange(ModbusEntity, OpcUaType, AccessType);
        }
    }

    /// A kind the current type and access no longer admit snaps back to the
    /// default for that type and access.
    private void SnapSignalKind()
    {
        // Only an incompatible kind is changed, so a kind the operator picked survives while it
        // stays valid.
        if (!SimulatedSignalKindCompatibility.IsCompatible(SignalKind, OpcUaType, AccessType))
        {
            SignalKind = SimulatedSignalKindCompatibility.Default(OpcUaType, AccessType, Address);
        }
    }

    private ChannelReadouts Readouts()
    {
        // The cached readouts are reused only while the reading, the
        // configuration and the rendering style are all unchanged.
        var reading = LatestReading;
        var configuration = CurrentPipeline();
        var memo = _readouts;
        var style = CurrentStyle();

        // The reading is compared by reference, since every Apply stores a new snapshot; the
        // configuration and the style are compared by value.
        if (memo is { } pass
            && ReferenceEquals(pass.Reading, reading)
            && pass.Configuration == configuration
            && pass.Style == style)
        {
            return pass.Readouts;
        }

        var readouts = Compute(reading, configuration);
        // The cache is replaced as a single reference, so the reading, configuration, style and
        // readouts stay matched together.
        _readouts = new ReadoutPass(reading, configuration, style, readouts);

        return readouts;
    }

    /// The rendering inputs a projection depends on beyond the reading and the
    /// configuration: the active localization settings.
    private ReadoutStyle? CurrentStyle()
    {
        var settings = Localization?.Settings;

        // With no localization settings the style is null, and two null styles compare as equal.
        return settings is null ? null : new ReadoutStyle(
            settings.DateFormat, settings.TimeFormat, settings.DecimalSeparator, settings.DecimalPlaces);
    }

    /// Computes every readout from a reading through the given configuration.
    private ChannelReadouts Compute(
        ChannelReadingSnapshot reading,
        in PipelineConfiguration configuration)
    {
        var preview = configuration.PreviewTag();
        var communicationGood = reading.CommunicationGood;

        // This replay runs only when this cycle brought no value and the link failed.
        if (reading.LastGoodRaw is { } rememberedRaw && reading.Raw is null && !communicationGood)
        {
            // The last good value is applied first so the failed reading is
            // projected over it.
            preview.ApplyReading(
                rememberedRaw,
                true,
                reading.LastGoodSourceTimestamp,
                reading.LastGoodApplicationTimestamp);
        }

        preview.ApplyReading(
            reading.Raw, communicationGood, reading.SourceTimestamp,
            reading.ApplicationTimestamp);
        // Every stage is read from one pass of the tag's chain.
        var stages = preview.Snapshot();

        // The gap mark is shown only when both the pipeline and the reading hold no raw value.
        var rawText = stages.ValueRaw is null && reading.Raw is null
            ? "—"
            : FormatRaw(stages.ValueRaw);

        var scaledText = StageText(stages.ValueScaled);
        var calibratedText = StageText(stages.ValueCalibrated);
        // The value checked against the limits is the calibrated one.
        var checkedText = StageText(stages.ValueCalibrated);
        var limitedText = StageText(stages.ValueLimited);
        // Only the rounded stage is written at the rounding places, and only while decimals are
        // enabled.
        var roundedText = StageText(stages.ValueRounded, DecimalsEnabled ? RoundingPlaces : null);

        var finalFault = stages.LimitFault;
        var final = stages.Value;

        var finalRawText = final is null ? "—" : FormatReading(final);
        // Numbers are written at the channel's decimals without the unit; any other value is
        // written as it reads.
        var writtenText = final is null
            ? "—"
            : IsNumber(final) ? WrittenNumber(final) : finalRawText;

        var substitution = stages.Substitution;
        var lastSourceAt = stages.SourceTimestamp;
        var lastApplicationAt = stages.ApplicationTimestamp;

        // The last-seen mark is set only for a failed link that was not a silent one, with a
        // source stamp and an active substitution.
        var lastSeenAhead = !communicationGood && !reading.WentSilent
            && lastSourceAt.HasValue
            && substitution != ValueSubstitution.None;

        return new ChannelReadouts(
            rawText, scaledText, calibratedText, checkedText, limitedText,
            roundedText, finalRawText, writtenText, finalFault, substitution,
            reading.WentSilent, lastSourceAt, lastApplicationAt, lastSeenAhead);
    }

    private string FormatReading(object value) => value switch
    {
        bool flag => FlagText(flag),
        DateTime dateTime => FormatDateTime(dateTime),
        string text => text,
        byte[] bytes => Convert.ToHexString(bytes),
        sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal => FormatValue(value),
        IFormattable formattable => formattable.ToString(format: null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "—"
    };

    /// <summary>
    /// The invariant culture writes the symbols for NaN and infinity in the same way on every
    /// station.
    /// </summary>
    private static string FormatReadout(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// A stage value in the station's formatting, at the given decimals.
    private string StageText(double? stage, int? places = null) =>
        StageReadout.Text(stage, OpcUaType, Localization, places);

    private string NumberText(double value)
    {
        // Non-finite values bypass the station formatting.
        if (!double.IsFinite(value))
        {
            return FormatReadout(value);
        }

        // Up to 6 decimal places are used here, chosen from the value.
        return ScalarReadout.Number(value, ReadoutPlaces.Of(value, 6), Localization);
    }

    private string FlagText(bool flag) => ValueReadout.Text(flag, Localization) ?? "—";

    private static bool IsNumber(object value) => value is sbyte or byte or short or ushort or int or uint
        or long or ulong or float or double or decimal;

    private static bool IsWholeNumber(object value) => value is sbyte or byte or short or ushort or int or uint or long or ulong;

    /// The channel configuration as it currently stands, as a Tag the scaling and
    /// limit engines can evaluate. Used for the live value readouts.
    internal Tag CreatePipelinePreviewTag() => CurrentPipeline().PreviewTag();

    /// <summary>
    /// Limit and read-failure actions are normalized the same way ToTag does, so the preview
    /// matches what is stored.
    /// </summary>
    private PipelineConfiguration CurrentPipeline() => new(
        Name,
        EngineeringUnit,
        OpcUaType,
        AccessType,
        ScaleEnabled,
        ScaleFactor,
        ScaleOffset,
        CalibrationEnabled,
        CalibrationFactor,
        CalibrationOffset,
        NaNAction,
        NaNReplacement,
        NormalizedReadFailureAction,
        ReadFailureReplacement,
        LimitsEnabled,
        NormalizeLimitAction(LimitAction, OpcUaType),
        MinValue,
        MaxValue,
        DecimalsEnabled,
        RoundingPlaces,
        InvertBool,
        SubstringStart,
        SubstringLength);

    private string FormatRaw(object? value) => value switch
    {
        null => "—",
        bool flag => FlagText(flag),
        DateTime dateTime => FormatDateTime(dateTime),
        string text => text,
        byte[] bytes => Convert.ToHexString(bytes),
        sbyte or byte or short or ushort or int or uint or long or ulong => WholeNumber(value),
        float or double or decimal => StageText(ValueConversion.ToReal(value)),
        IFormattable formattable => formattable.ToString(format: null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "—"
    };

    /// The source's own clock reading, rendered like the rest of the row's time
    /// values.
    private string FormatDateTime(DateTime value) => DateTimeReadout.DateAndTime(value, Localization);

    /// The channel configuration converted to a persistable Tag.
    public Tag ToTag(Guid deviceId, bool includeSignalKind) => WithNetDaqFields(WithDatabaseFields(WithFileFields(WithNiDaqmxFields(WithScpiFields(WithGenericFields(new Tag
    {
        Id = _id,
        DeviceId = deviceId == Guid.Empty ? _deviceId : deviceId,
        Name = string.IsNullOrWhiteSpace(Name) ? "Tag" : Name.Trim(),
        // A simulated channel's address is composed, never typed.
        Address = IsSimulated ? BuildSimulatedAddress() : Address?.Trim() ?? string.Empty,
        EngineeringUnit = string.IsNullOrWhiteSpace(EngineeringUnit) ? null : EngineeringUnit.Trim(),
        Enabled = Enabled,
        OpcUaType = OpcUaType,
        SignalKind = includeSignalKind ? SignalKind : null,
        AccessType = AccessType,
        PollingIntervalMs = PollingIntervalMs < 0 ? 0 : PollingIntervalMs,
        ScaleEnabled = ScaleEnabled,
        ScaleFactor = ScaleFactor,
        ScaleOffset = ScaleOffset,
        CalibrationEnabled = CalibrationEnabled,
        CalibrationFactor = CalibrationFactor,
        CalibrationOffset = CalibrationOffset,
        // Only numeric channels carry a NaN action.
        NaNAction = IsNumeric ? NaNAction : NaNAction.PassThrough,
        NaNReplacement = NaNReplacement,
        ReadFailureAction = NormalizedReadFailureAction,
        ReadFailureReplacement = ReadFailureReplacement,
        LimitsEnabled = LimitsEnabled,
        LimitAction = NormalizeLimitAction(LimitAction, OpcUaType),
        MinValue = MinValue,
        MaxValue = MaxValue,
        DecimalsEnabled = DecimalsEnabled,
        Decimals = RoundingPlaces,
        InvertBool = InvertBool,
        SubstringStart = SubstringStart,
        SubstringLength = SubstringLength,
        ModbusEntity = IsModbus ? ModbusEntity : null,
        ModbusRegister = IsModbus ? Math.Clamp(ModbusRegister, 0, 65535) : null,
        WireQuantity = ShowWireQuantity
            ? WireQuantity is { } domainQuantity
                ? Math.Clamp(domainQuantity, 1, WireQuantityMaximum)
                : null
            : null,
        MostSignificantByte = ShowByteOrder ? MostSignificantByte : null,
        MostSignificantWord = ShowByteOrder ? MostSignificantWord : null,
        S7Target = IsS7 ? S7Target : null,
        S7DbNumber = IsS7 ? Math.Max(0, S7DbNumber) : null,
        S7StartByte = IsS7 ? Math.Max(0, S7StartByte) : null,
        S7BitPosition = IsS7 ? Math.Clamp(S7BitPosition, 0, 7) : null,
        S7MaxLength = IsS7 ? S7MaxLength : null,
        // Only the non-default text type is stored.
        S7TextType = IsS7 && S7TextType == S7StringType.WString ? S7StringType.WString : null,
        LoRaChannel = IsLoRa ? Math.Max(0, LoRaChannel) : null,
        LoRaLppType = IsLoRa && LoRaUseLpp ? Math.Max(0, LoRaLppType) : null,
        LoRaBitMask = IsLoRa && !string.IsNullOrWhiteSpace(LoRaBitMask) ? LoRaBitMask.Trim() : null,
        LoRaMultiplier = IsLoRa ? LoRaMultiplier : null,
        JsonPointer = IsRedfish && !string.IsNullOrWhiteSpace(JsonPointer) ? JsonPointer.Trim() : null,
        EipPath = IsEip ? Math.Clamp(EipPath, 0, MaxEipPath) : null,
        BacnetObjectType = IsBacnet ? BacnetObjectType : null,
        BacnetInstance = IsBacnet ? (uint)Math.Max(0, BacnetInstance) : null,
        OcppConnector = IsOcpp ? Math.Max(1, OcppConnector) : null,
        MatterEndpoint = IsMatter ? Math.Clamp(MatterEndpoint, 0, ushort.MaxValue) : null,
        MatterCluster = IsMatter ? (uint?)MatterCluster : null,
        MatterAttribute = IsMatter ? Math.Max(0, MatterAttribute) : null,
        MqttValuePath = ShowMqttTopicFields && !string.IsNullOrWhiteSpace(MqttValuePath)
            ? MqttValuePath.Trim()
            : null,
        MqttCommandTopic = ShowMqttTopicFields && !string.IsNullOrWhiteSpace(MqttCommandTopic)
            ? MqttCommandTopic.Trim()
            : null,
        MqttPayloadTemplate = ShowMqttTopicFields && !string.IsNullOrWhiteSpace(MqttCommandTopic)
                              && !string.IsNullOrWhiteSpace(MqttPayloadTemplate)
            ? MqttPayloadTemplate.Trim()
            : null
    }))))));

    /// A limit action that applies only to real types reads as off for any
    /// other type.
    private static LimitAction NormalizeLimitAction(LimitAction action, OpcUaDataType type)
        => action == LimitAction.NaN && !OpcUaClrType.IsReal(type)
            ? LimitAction.Null
            : action;

    /// The read-failure action in its persisted shape: a replacement the
    /// type cannot take reads as showing the error.
    private ReadFailureAction NormalizedReadFailureAction =>
        NormalizeReadFailureAction(ReadFailureAction, OpcUaType);

    /// <summary>
    /// Replace is kept only where the type can take a replacement value.
    /// </summary>
    private static ReadFailureAction NormalizeReadFailureAction(
        ReadFailureAction action,
        OpcUaDataType type)
        => action == ReadFailureAction.Replace
            && !Tag.ReadFailureReplacementApplies(type)
                ? ReadFailureAction.ShowError
                : action;

    private string FormatValue(object number)
    {
        // The written number, followed by the engineering unit where one is set.
        return !string.IsNullOrEmpty(EngineeringUnit) ? $"{WrittenNumber(number)} {EngineeringUnit}" : WrittenNumber(number);
    }

    /// Whole values keep their own width; every other number is written at
    /// the channel's decimals.
    private string WrittenNumber(object number)
    {
        if (IsWholeNumber(number))
        {
            return WholeNumber(number);
        }

        // A number that cannot be converted reads as NaN, which is then written as a non-finite
        // value.
        var real = ValueConversion.ToReal(number) ?? double.NaN;

        if (!double.IsFinite(real))
        {
            return FormatReadout(real);
        }

        return ScalarReadout.Number(real, ReadoutPlaces.OfTag(DecimalsEnabled, Decimals, real), Localization);
    }

    private string WholeNumber(object number) => ValueReadout.Text(number, Localization) ?? "—";

    private int RoundingPlaces => Clamped(Decimals);

    /// <summary>
    /// Rounding places are clamped into the range 0 through 15; for example, 20 becomes 15 and -2
    /// becomes 0.
    /// </summary>
    private static int Clamped(int decimals) => Math.Clamp(decimals, 0, 15);
}
