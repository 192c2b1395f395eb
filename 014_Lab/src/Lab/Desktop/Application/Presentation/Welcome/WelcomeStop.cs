namespace Lab.Desktop.Application.Presentation.Welcome;

/// <summary>One stop of the welcome tour: a part of the station the tour shows.</summary>
public enum WelcomeStop
{
    Connector,
    Logic,
    Process,
    View,
    Agent,
    Events,
    Validation,
    Users,
    RemoteAccess,
    Settings,
    Account,
}

/// <summary>The chapter of the welcome tour a stop belongs to.</summary>
public enum WelcomeChapter
{
    /// <summary>Building the station: connector, logic, process and view.</summary>
    Build,

    /// <summary>Working with the AI agent.</summary>
    WithAi,

    /// <summary>Watching the station: events and validation.</summary>
    Watch,

    /// <summary>The station itself: users, remote access, settings and account.</summary>
    Station,
}
