using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Hosting;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>
/// Where this circuit's appearance lives: the server's one station, or this browser alone.
/// The rule itself lives in <see cref="ThemeSeatRule"/>; this service holds the live
/// station and the browser's mark.
/// </summary>
public sealed class CircuitTheme : IDisposable
{
    private readonly IThemeController _station;
    private readonly ILocalizationService _localization;
    private readonly EventHandler<AppTheme> _forward;
    private readonly Boolean _listensToStation;
    private AppTheme? _browserChoice;

    public CircuitTheme(
        IThemeController station,
        ILocalizationService localization,
        WebHostOptions host,
        CircuitOrigin origin)
    {
        _station = station;
        _localization = localization;
        Kind = ThemeSeatRule.KindFor(host.IsVisitorShowcase, origin.IsHost);
        // The forwarder checks the browser choice at the moment the event fires, so a seat that
        // later adopted its own browser choice stops echoing station changes.
        _forward = (_, theme) =>
        {
            if (ThemeSeatRule.FollowsStation(Kind, _browserChoice))
            {
                Changed?.Invoke(this, theme);
            }
        };
        // Passing null asks whether this seat follows the station at all; only then is the handler
        // attached, and Dispose detaches on the same flag.
        _listensToStation = ThemeSeatRule.FollowsStation(Kind, null);
        if (_listensToStation)
        {
            _station.Changed += _forward;
        }
    }

    /// <summary>Raised when this seat's appearance actually changes.</summary>
    public event EventHandler<AppTheme>? Changed;

    /// <summary>Which rule fits this circuit's seat.</summary>
    public ThemeSeatKind Kind { get; }

    /// <summary>True where the choice stays a person's own, in their browser.</summary>
    public Boolean SeatedInTheBrowser => ThemeSeatRule.KeepsChoiceInBrowser(Kind);

    /// <summary>True where this circuit writes the one shared choice.</summary>
    public Boolean WritesStationChoice => ThemeSeatRule.WritesStationChoice(Kind);

    /// <summary>The stance the toggle marks here.</summary>
    public AppTheme Choice => ThemeSeatRule.MarkedKey(Kind, _browserChoice, _station.Current);

    /// <summary>The stance a freshly opened screen of this circuit renders in.</summary>
    public AppTheme ServedChoice => ThemeSeatRule.ServedChoice(Kind, _localization.Settings.Theme);

    /// <summary>Takes the seat to <paramref name="choice"/>, on the station or in this browser alone, raising Changed on an actually visible change.</summary>
    public void Apply(AppTheme choice)
    {
        // A station-writing seat raises nothing itself here; its Changed arrives through the
        // station's own event and the forwarder.
        if (WritesStationChoice)
        {
            _station.Apply(choice);
            return;
        }

        // The marked choice is compared before and after, so setting the same stance again, or one
        // the seat does not show, raises nothing.
        var before = Choice;
        _browserChoice = choice;
        if (Choice != before)
        {
            Changed?.Invoke(this, choice);
        }
    }

    /// <summary>Adopts the stance the browser carried to the server; true when the mark moved and Changed went out.</summary>
    public Boolean SeedFromBrowser(String? token)
    {
        // Only browser-seated circuits take a token; a null or unreadable token leaves the seat as
        // it was and returns false.
        if (!SeatedInTheBrowser || ThemeSeatRule.ChoiceFrom(token) is not { } choice)
        {
            return false;
        }

        var before = Choice;
        _browserChoice = choice;
        if (Choice == before)
        {
            return false;
        }

        Changed?.Invoke(this, choice);
        return true;
    }

    public void Dispose()
    {
        if (_listensToStation)
        {
            _station.Changed -= _forward;
        }
    }
}
