/*
 * Decides, for each kind of window, which theme it marks, which theme the server answers with and
 * where a changed choice is stored. KindFor classifies the window, and SeatFor gives the value
 * written under SeatAttribute. MarkedKey, FollowsStation and ServedChoice together tell the page
 * which theme to show and whether to fall back to the station's. A visitor is kept apart
 * throughout, so nothing it chooses reaches the station's store.
 */
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// How the theme reaches each kind of window this client serves, decided apart from the browser markup that carries it so the cascade can be pinned down by a test. A station window uses the theme stored for the station; a browser asking over the network follows the station for as long as it has no choice of its own remembered; a visitor keeps its own choice in its browser.
/// </summary>
public static class ThemeSeatRule
{
    /// <summary>
    /// Markup attribute that carries one of the three seat values below.
    /// </summary>
    public const string SeatAttribute = "data-theme-seat";

    public const string StationSeat = "station";

    public const string NetworkSeat = "network";

    public const string VisitorSeat = "visitor";

    /// <summary>The key a visitor's chosen theme is remembered under in this browser, apart from the station window's store of its own.</summary>
    public const string StorageKey = "fentatia-visitor-theme";

    /// <summary>The theme a visitor arrives at where its browser remembers none: AppTheme.System, following the visitor's operating system.</summary>
    public const AppTheme VisitorDefault = AppTheme.System;

    public static ThemeSeatKind KindFor(bool visitorShowcase, bool stationWindow)
    {
        // The visitor flag wins, so a visitor showcase is a Visitor seat even in a station window;
        // otherwise a station window is StationWindow and anything else is NetworkBrowser.
        return visitorShowcase ? ThemeSeatKind.Visitor : stationWindow ? ThemeSeatKind.StationWindow : ThemeSeatKind.NetworkBrowser;
    }

    public static string SeatFor(ThemeSeatKind kind)
    {
        // Any kind not listed, including NetworkBrowser, gets the network value.
        return kind switch
        {
            ThemeSeatKind.StationWindow => StationSeat,
            ThemeSeatKind.Visitor => VisitorSeat,
            _ => NetworkSeat,
        };
    }

    /// <summary>Whether a choice made at this seat remembers itself in the browser rather than being written to the station's own store.</summary>
    public static bool KeepsChoiceInBrowser(ThemeSeatKind kind)
    {
        // For the three kinds KindFor produces, this and WritesStationChoice are complementary, so
        // every choice lands in exactly one store.
        return kind is ThemeSeatKind.NetworkBrowser or ThemeSeatKind.Visitor;
    }

    /// <summary>Whether a choice made at this seat is the station's own choice and is written to the configuration database.</summary>
    public static bool WritesStationChoice(ThemeSeatKind kind)
    {
        return kind is ThemeSeatKind.StationWindow;
    }

    /// <summary>The choice a stored token names; an absent or unreadable token names none, so a seat without its own answer left follows the station instead.</summary>
    public static AppTheme? ChoiceFrom(string? token)
    {
        // Tokens match exactly and case-sensitively, so Dark with a capital letter, or a blank
        // string, reads as no choice.
        return token switch
        {
            StationTheme.LightToken => AppTheme.Light,
            StationTheme.DarkToken => AppTheme.Dark,
            StationTheme.SystemToken => AppTheme.System,
            _ => null,
        };
    }

    /// <summary>The one theme a seat itself means, for the page to mark: a station window its configured one, a visitor its browser choice or else VisitorDefault, and a network browser its browser choice or else the station's.</summary>
    public static AppTheme MarkedKey(ThemeSeatKind kind, AppTheme? browserChoice, AppTheme stationChoice)
    {
        // Example: a network browser remembering Dark while the station is on Light marks Dark;
        // with nothing remembered, it marks Light.
        return kind switch
        {
            ThemeSeatKind.StationWindow => stationChoice,
            ThemeSeatKind.Visitor => browserChoice ?? VisitorDefault,
            _ => browserChoice ?? stationChoice,
        };
    }

    /// <summary>Whether a seat carries no choice of its own and is following the station - every station window is, and so is a network browser that has not made one; a visitor never is. This, not an empty mark, is what tells the page's script to fall back to the station when its browser has nothing remembered.</summary>
    public static bool FollowsStation(ThemeSeatKind kind, AppTheme? browserChoice)
    {
        // A visitor never follows the station, even with no browser choice, because MarkedKey then
        // gives it VisitorDefault.
        return kind switch
        {
            ThemeSeatKind.StationWindow => true,
            ThemeSeatKind.NetworkBrowser => browserChoice is null,
            _ => false,
        };
    }

    /// <summary>The configured theme a page is answered with: a visitor is always answered VisitorDefault and never sees the station's chosen theme, so a visitor changing its mind writes nothing onto the station.</summary>
    public static AppTheme ServedChoice(ThemeSeatKind kind, AppTheme storedStationChoice)
    {
        // Every seat other than a visitor is answered with the stored station choice.
        return kind switch
        {
            ThemeSeatKind.Visitor => VisitorDefault,
            _ => storedStationChoice,
        };
    }
}
