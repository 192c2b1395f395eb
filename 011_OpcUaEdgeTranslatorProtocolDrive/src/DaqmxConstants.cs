namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The NI-DAQmx enum and status values this driver uses, as plain integers.
    /// </summary>
    internal static class DaqmxConstants
    {
        /// <summary>
        /// Status zero: the call succeeded.
        /// </summary>
        public const int Success = 0;

        /// <summary>
        /// The status reported when an entry point is missing from the loaded library.
        /// </summary>
        public const int FunctionMissing = unchecked((int)0x80000000);

        /// <summary>
        /// The default terminal configuration of a channel.
        /// </summary>
        public const int TerminalDefault = -1;

        /// <summary>
        /// The referenced single-ended terminal configuration.
        /// </summary>
        public const int TerminalRse = 10083;

        /// <summary>
        /// The non-referenced single-ended terminal configuration.
        /// </summary>
        public const int TerminalNrse = 10078;

        /// <summary>
        /// The differential terminal configuration.
        /// </summary>
        public const int TerminalDifferential = 10106;

        /// <summary>
        /// The pseudo-differential terminal configuration.
        /// </summary>
        public const int TerminalPseudoDifferential = 12529;

        /// <summary>
        /// The unit of a voltage measurement.
        /// </summary>
        public const int Volts = 10348;

        /// <summary>
        /// The unit of a current measurement.
        /// </summary>
        public const int Amps = 10342;

        /// <summary>
        /// The unit of a temperature measurement in degrees Celsius.
        /// </summary>
        public const int DegreesCelsius = 10143;

        /// <summary>
        /// The default shunt location.
        /// </summary>
        public const int ShuntDefault = TerminalDefault;

        /// <summary>
        /// The shunt resistor onboard the device.
        /// </summary>
        public const int ShuntInternal = 10200;

        /// <summary>
        /// A shunt resistor wired outside the device.
        /// </summary>
        public const int ShuntExternal = 10167;

        /// <summary>
        /// The cold-junction sensor onboard the device.
        /// </summary>
        public const int CjcBuiltIn = 10200;

        /// <summary>
        /// A single fixed cold-junction temperature.
        /// </summary>
        public const int CjcConstantValue = 10116;

        /// <summary>
        /// The J thermocouple type.
        /// </summary>
        public const int ThermocoupleJ = 10072;

        /// <summary>
        /// The K thermocouple type.
        /// </summary>
        public const int ThermocoupleK = 10073;

        /// <summary>
        /// The N thermocouple type.
        /// </summary>
        public const int ThermocoupleN = 10077;

        /// <summary>
        /// The R thermocouple type.
        /// </summary>
        public const int ThermocoupleR = 10082;

        /// <summary>
        /// The S thermocouple type.
        /// </summary>
        public const int ThermocoupleS = 10085;

        /// <summary>
        /// The T thermocouple type.
        /// </summary>
        public const int ThermocoupleT = 10086;

        /// <summary>
        /// The B thermocouple type.
        /// </summary>
        public const int ThermocoupleB = 10047;

        /// <summary>
        /// The E thermocouple type.
        /// </summary>
        public const int ThermocoupleE = 10055;

        /// <summary>
        /// Each digital channel is a single line.</summary>
        public const int ChannelPerLine = 0;

        /// <summary>
        /// A counter measurement that tracks rising edges.
        /// </summary>
        public const int EdgeRising = 10280;

        /// <summary>
        /// A counter measurement that tracks falling edges.
        /// </summary>
        public const int EdgeFalling = 10171;

        /// <summary>
        /// A counter that counts up.
        /// </summary>
        public const int CountUp = 10128;

        /// <summary>
        /// A counter that counts down.
        /// </summary>
        public const int CountDown = 10124;

        /// <summary>
        /// Samples of several channels grouped by channel.</summary>
        public const int GroupByChannel = 0;

        /// <summary>
        /// Verifies that the task configuration is valid.
        /// </summary>
        public const int TaskVerify = 2;
        /// <summary>
        /// A voltage analog input.
        /// </summary>
        public const int MeasurementVoltage = 10_322;
        /// <summary>
        /// A current analog input.
        /// </summary>
        public const int MeasurementCurrent = 10_134;
        /// <summary>
        /// A thermocouple analog input.
        /// </summary>
        public const int MeasurementThermocouple = 10_303;

        /// <summary>
        /// The buffer passed for a string was too small.
        /// </summary>
        public const int ErrorBufferTooSmallForString = -200228;

        /// <summary>
        /// A returned string was truncated.
        /// </summary>
        public const int WarningStringTruncated = 200026;

        /// <summary>
        /// The device identifier is invalid.
        /// </summary>
        public const int ErrorInvalidDeviceId = -200220;

        /// <summary>
        /// The device was removed.
        /// </summary>
        public const int ErrorDeviceRemoved = -200045;

        /// <summary>
        /// The device cannot be accessed.
        /// </summary>
        public const int ErrorDeviceCannotBeAccessed = -201003;

        /// <summary>
        /// The device is absent or unavailable.
        /// </summary>
        public const int ErrorDeviceAbsentOrUnavailable = -200324;

        /// <summary>
        /// The device is absent or unavailable while routing.
        /// </summary>
        public const int ErrorDeviceAbsentOrUnavailableRouting = -89130;

        /// <summary>
        /// The device is not usable until it is plugged in again.
        /// </summary>
        public const int ErrorDeviceNotUsableUntilUsbReplug = -201190;

        /// <summary>
        /// The device was rebooted.
        /// </summary>
        public const int ErrorDeviceRebooted = -201438;

        /// <summary>
        /// The device was not found.
        /// </summary>
        public const int ErrorPalDeviceNotFound = -50300;

        /// <summary>
        /// A communications fault with the device.
        /// </summary>
        public const int ErrorPalCommunicationsFault = -50401;

        /// <summary>
        /// A transfer was aborted.
        /// </summary>
        public const int ErrorPalTransferAborted = -50405;

        /// <summary>
        /// The connection was reset.
        /// </summary>
        public const int ErrorPalConnectionReset = -50803;

        /// <summary>
        /// The task is invalid.
        /// </summary>
        public const int ErrorInvalidTask = -200088;

        /// <summary>
        /// The operation timed out.
        /// </summary>
        public const int ErrorOperationTimedOut = -200474;

        /// <summary>
        /// The samples are not yet available.
        /// </summary>
        public const int ErrorSamplesNotYetAvailable = -200284;

        /// <summary>
        /// The resource is reserved.
        /// </summary>
        public const int ErrorPalResourceReserved = -50103;

        /// <summary>
        /// The resource is already reserved.
        /// </summary>
        public const int ErrorResourceAlreadyReserved = -200022;
    }
}
