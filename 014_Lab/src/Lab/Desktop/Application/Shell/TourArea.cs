namespace Lab.Desktop.Application.Shell;

/// <summary>The part of the program a <see cref="TourStop"/> shows.</summary>
public enum TourArea
{
    Welcome,
    View,
    Connector,
    Logic,
    Process,
    Records,
    Events,
    Validation,
    Agent,
    RemoteAccess,
    Users,
    Account,
    Settings,
    End
}

/// <summary>Whether a <see cref="TourStop"/> points at a place on the screen or plays a clip.</summary>
public enum TourStopKind
{
    Point,
    Clip
}
