using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

namespace Lab.Desktop.Application.Shell;

/// <summary>Who on the station may connect or disconnect the station.</summary>
public static class StationAccountAccess
{
    /// <summary>May this account CONNECT the station? Only on the station screen.</summary>
    public static bool MayConnect(bool onStationScreen) => onStationScreen;

    /// <summary>May this account DISCONNECT the station?
    ///
    /// A station with NO users of its own cannot refuse anyone; where users exist, the
    /// account must hold the grant.</summary>
    public static bool MayDisconnect(bool stationHasLocalUsers, bool holdsUsersManage) =>
        !stationHasLocalUsers || holdsUsersManage;
}
