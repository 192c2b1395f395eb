/*
 * Declares value types nested in ChannelNode that describe a channel readout. ReadoutStyle groups
 * display formatting settings. PipelineConfiguration holds a tag's processing settings: scaling,
 * calibration, NaN and read-failure handling, limits, decimals, bool inversion and substring
 * bounds. PreviewTag turns that configuration into a standalone Tag. Both are readonly record
 * structs, so they compare by value.
 */
#nullable enable
namespace Lab.Desktop.Application.Presentation.Connector {
    public sealed partial class ChannelNode {
        private sealed partial record ReadoutPass;

        /// <summary>
        /// Pairs the date and time formats with the decimal separator and a count of decimal
        /// places. Because it is a record struct, two styles with the same four values are equal.
        /// </summary>
        private readonly record struct ReadoutStyle(Lab.Desktop.Domain.Features.Settings.Primitives.DateFormat Date, Lab.Desktop.Domain.Features.Settings.Primitives.TimeFormat Time, Lab.Desktop.Domain.Features.Settings.Primitives.DecimalSeparatorStyle Separator, int Places);

        /// <summary>
        /// SubstringStart and SubstringLength are nullable, so either bound can be absent. Every
        /// other setting is a required positional parameter.
        /// </summary>
        private readonly record struct PipelineConfiguration(string Name, string EngineeringUnit, Lab.Desktop.Domain.Components.Communication.Primitives.OpcUaDataType OpcUaType, Lab.Desktop.Domain.Components.Communication.Primitives.TagAccessType AccessType, bool ScaleEnabled, double ScaleFactor, double ScaleOffset, bool CalibrationEnabled, double CalibrationFactor, double CalibrationOffset, Lab.Desktop.Domain.Components.Communication.Primitives.NaNAction NaNAction, double NaNReplacement, Lab.Desktop.Domain.Components.Communication.Primitives.ReadFailureAction ReadFailureAction, double ReadFailureReplacement, bool LimitsEnabled, Lab.Desktop.Domain.Components.Communication.Primitives.LimitAction LimitAction, double MinValue, double MaxValue, bool DecimalsEnabled, int Decimals, bool InvertBool, int? SubstringStart, int? SubstringLength) {
            /// <summary>
            /// Each call creates a new Tag and copies every configuration value into it, field for
            /// field. Address is set to the empty string because the configuration has no address
            /// field.
            /// </summary>
            public Lab.Desktop.Domain.Components.Communication.Entities.Tag PreviewTag() {
                return new Lab.Desktop.Domain.Components.Communication.Entities.Tag() {
                    Name = Name,
                    Address = string.Empty,
                    OpcUaType = OpcUaType,
                    AccessType = AccessType,
                    ScaleEnabled = ScaleEnabled,
                    ScaleFactor = ScaleFactor,
                    ScaleOffset = ScaleOffset,
                    CalibrationEnabled = CalibrationEnabled,
                    CalibrationFactor = CalibrationFactor,
                    CalibrationOffset = CalibrationOffset,
                    NaNAction = NaNAction,
                    NaNReplacement = NaNReplacement,
                    ReadFailureAction = ReadFailureAction,
                    ReadFailureReplacement = ReadFailureReplacement,
                    LimitsEnabled = LimitsEnabled,
                    LimitAction = LimitAction,
                    MinValue = MinValue,
                    MaxValue = MaxValue,
                    DecimalsEnabled = DecimalsEnabled,
                    Decimals = Decimals,
                    InvertBool = InvertBool,
                    SubstringStart = SubstringStart,
                    SubstringLength = SubstringLength
                };
            }
        }
    }
}
#nullable disable
