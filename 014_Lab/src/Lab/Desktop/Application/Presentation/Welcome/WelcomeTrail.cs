namespace Lab.Desktop.Application.Presentation.Welcome;

/// <summary>
/// The stop the welcome tour is on and how it moves through the stops.
/// <see cref="Lap"/> changes on every move, including a move to the stop already shown,
/// so the view can tell that it has to restart.
/// </summary>
public sealed class WelcomeTrail
{
    /// <summary>Time at a stop before the tour moves on by itself.</summary>
    public static readonly TimeSpan Dwell = TimeSpan.FromSeconds(11);

    /// <summary>The stops in the order the tour walks them.</summary>
    public static IReadOnlyList<WelcomeStop> Stops { get; } =
    [
        WelcomeStop.Connector, WelcomeStop.Logic, WelcomeStop.Process, WelcomeStop.View,
        WelcomeStop.Agent, WelcomeStop.Events, WelcomeStop.Validation,
        WelcomeStop.Users, WelcomeStop.RemoteAccess, WelcomeStop.Settings, WelcomeStop.Account,
    ];

    private int _index;

    public WelcomeStop Current => Stops[_index];

    /// <summary>1-based, for the caption.</summary>
    public int Position => _index + 1;

    public static int Count => Stops.Count;

    /// <summary>
    /// Increases on every move, including a move to the stop already shown.
    /// </summary>
    public int Lap { get; private set; }

    public bool Playing { get; private set; } = true;

    public static WelcomeChapter ChapterOf(WelcomeStop stop) => stop switch
    {
        WelcomeStop.Connector or WelcomeStop.Logic or WelcomeStop.Process or WelcomeStop.View => WelcomeChapter.Build,
        WelcomeStop.Agent => WelcomeChapter.WithAi,
        WelcomeStop.Events or WelcomeStop.Validation => WelcomeChapter.Watch,
        _ => WelcomeChapter.Station,
    };

    public void Advance()
    {
        if (!Playing)
            return;

        // Wraps to the first stop after the last, so an unattended tour loops forever.
        MoveTo((_index + 1) % Count);
    }

    public void Select(WelcomeStop stop)
    {
        // Any manual move stops autoplay so the timer does not pull the user away from a chosen
        // stop.
        Playing = false;
        // Selecting the stop already shown still bumps Lap, restarting its dwell and animation.
        MoveTo(IndexOf(stop));
    }

    public void Next()
    {
        Playing = false;
        MoveTo((_index + 1) % Count);
    }

    public void Previous()
    {
        Playing = false;
        // Adding Count keeps the operand non-negative, so from index 0 this gives 10, the last
        // stop.
        MoveTo((_index - 1 + Count) % Count);
    }

    public void Pause() => Playing = false;

    /// <summary>
    /// Resumes the tour from the current stop and bumps <see cref="Lap"/> so the view restarts it.
    /// </summary>
    public void Play()
    {
        // Repeated Play calls leave Lap alone, so an already running tour does not restart.
        if (Playing)
            return;

        Playing = true;
        Lap++;
    }

    private void MoveTo(int index)
    {
        _index = index;
        Lap++;
    }

    private static int IndexOf(WelcomeStop stop)
    {
        for (var index = 0; index < Count; index++)
        {
            if (Stops[index] == stop)
                return index;
        }

        // Thrown only for a stop that is not in Stops; ChapterOf gives such a stop the Station
        // chapter.
        throw new ArgumentOutOfRangeException(nameof(stop));
    }
}
