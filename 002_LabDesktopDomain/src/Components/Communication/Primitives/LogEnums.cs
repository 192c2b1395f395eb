namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>How serious a log entry is.</summary>
public enum LogSeverity
{
    /// <summary>
    /// Members run from least to most serious, so a higher value is a more serious entry.
    /// </summary>
    Debug,
    Information,
    Warning,
    Error
}

/// <summary>Which part of the program wrote a log entry.</summary>
public enum LogSource
{
    /// <summary>
    /// App is the default source.
    /// </summary>
    App,
    Server,
    Connector,
    Logic,
    Process,
    Dashboard,
    Agent,
    Licensing,
    /// <summary>The embedded web host and the pages it serves.</summary>
    Web
}
