namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// What a cluster command takes beyond the value itself, in the order the cluster writes it.
/// </summary>
internal enum MatterCommandLayout
{
    /// <summary>
    /// Nothing: On and Off take no time and no mode. <see cref="MatterValueRow.ByOnOffCommands"/>
    /// uses it, because such a row's true and false are two commands.
    /// </summary>
    OnOrOff,

    /// <summary>
    /// The fields Level Control and Color Control share per Matter 1.3: a transition time in
    /// tenths of a second, and its two overriding modes.
    /// </summary>
    ValueWithTransition,

    /// <summary>
    /// The same, preceded by the direction the hue takes on its way round the wheel.
    /// </summary>
    HueWithTransition,

    /// <summary>
    /// The value alone: a lift position has no transition.
    /// </summary>
    ValueOnly,
}
