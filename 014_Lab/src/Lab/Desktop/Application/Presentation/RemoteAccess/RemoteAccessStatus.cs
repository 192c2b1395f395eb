namespace Lab.Desktop.Application.Presentation.RemoteAccess;

/// <summary>What the remote-access screen says the service is.</summary>
public enum RemoteAccessStatus
{
    /// <summary>Switched off, or not serving under a launch that fixes it.</summary>
    Off,

    /// <summary>Switched on, not yet listening.</summary>
    Starting,

    /// <summary>Listening on an address other devices can reach.</summary>
    Listening,

    /// <summary>Listening, but the station has no address to be reached at.</summary>
    NoNetwork,

    /// <summary>The listener was refused.</summary>
    Failed,

    // The remote-access panel reads the listening state under another name: the same state.
    Serving = Listening,
}
