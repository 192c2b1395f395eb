namespace Lab.Desktop.Application.Shell;

/// <summary>An action a feedback message offers beside itself: the label the view shows and the handler it runs.
/// <para>
/// The handler is <b>always asynchronous</b>, so the view can await it.
/// </para></summary>
public sealed record ActionFeedOffer(string Label, Func<Task> RunAsync);
