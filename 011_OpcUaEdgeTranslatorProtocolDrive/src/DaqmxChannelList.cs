namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The kinds of channel a device's terminals are listed by.
    /// </summary>
    internal enum DaqmxChannelList
    {
        /// <summary>
        /// The values are set explicitly so that reordering the members cannot change what each
        /// list number means.
        /// </summary>
        AnalogInputs = 0,
        AnalogOutputs = 1,
        DigitalInputLines = 2,
        DigitalOutputLines = 3,
        CounterInputs = 4,
    }
}
