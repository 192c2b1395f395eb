namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Resolves each operation's destination at the instant it speaks: the ambient surface scope when one is entered, else the
/// shell's own feed.
/// </summary>
public sealed class ActionFeedRouter : IActionFeed
{
    private readonly IActionFeed _station;

    public ActionFeedRouter(IActionFeed station) => _station = station;

    /// <summary>
    /// Every overload resolves its destination at call time, so calls on different contexts can
    /// land on different surfaces.
    /// </summary>
    public void Report(string message, bool isError = false) => Destination.Report(message, isError);

    public void Report(string message, ActionFeedOffer offer) => Destination.Report(message, offer);

    public void ReportRefusal(string message, object subject) => Destination.ReportRefusal(message, subject);

    public void Withdraw(object subject) => Destination.Withdraw(subject);

    /// <summary>
    /// Read per call, never cached: the scope a call lands in is whichever its context currently carries —
    /// capturing once would freeze whichever call built the decorator.
    /// </summary>
    private IActionFeed Destination => ActionFeedScope.Current ?? _station;
}

/// <summary>Names which surface the operations on the current asynchronous context report to, so the feedback
/// they raise lands on that surface rather than on the shell footer.
/// <para>
/// Once disposed, the scope no longer answers and feedback falls back to the shell's own feed.
/// </para></summary>
public sealed class ActionFeedScope : IDisposable
{
    private readonly IActionFeed _feed;

    /// <summary>
    /// Disposing does not reset the AsyncLocal. This flag makes every context that captured the
    /// scope stop answering at once.
    /// </summary>
    private bool _open = true;

    /// <summary>The scope entered on the current asynchronous context, flowing with it to its awaits and the
    /// tasks it starts.</summary>
    private static readonly System.Threading.AsyncLocal<ActionFeedScope?> Ambient = new();

    /// <summary>Binds the scope to the feed of the surface it names.</summary>
    public ActionFeedScope(IActionFeed feed)
    {
        ArgumentNullException.ThrowIfNull(feed);
        _feed = feed;
    }

    /// <summary>Whatever open scope the calling context entered, or null outside every surface.</summary>
    public static IActionFeed? Current
    {
        get
        {
            ActionFeedScope? scope = Ambient.Value;
            // A closed scope answers null, so the router falls back to the shell's feed.
            return scope is null || !scope._open ? null : scope._feed;
        }
    }

    /// <summary>Enters the surface on the calling context: the value is visible to that context's own further
    /// awaits and, through <see cref="System.Threading.ExecutionContext"/> capture, to tasks <i>started</i> while
    /// it is current.</summary>
    public void Enter() => Ambient.Value = this;

    /// <inheritdoc />
    public void Dispose() => _open = false;
}
