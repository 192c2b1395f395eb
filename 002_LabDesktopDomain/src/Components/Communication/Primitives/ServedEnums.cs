namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Which of an alarm's values is served.</summary>
public enum ServedAlarmValue
{
    /// <summary>
    /// Active is the default value served.
    /// </summary>
    Active,
    Acked,
    State
}

/// <summary>What a served value comes from.</summary>
public enum ServedSourceKind
{
    /// <summary>
    /// Tag is the default source.
    /// </summary>
    Tag,
    Variable,
    Alarm,
    Command
}

/// <summary>How a server accepts a client's sign-on.</summary>
public enum ServerAuthMode
{
    /// <summary>
    /// Values start at 1, so a default of 0 is neither mode.
    /// </summary>
    Anonymous = 1,
    UsernamePassword = 2
}
