using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>Which browser side of a dashboard surface stopped answering; each reads its own consequence.</summary>
public enum CanvasInteropLoss
{
    /// <summary>The editor board's pointer input (drag, resize, marquee).</summary>
    BoardInput,

    /// <summary>The editor's terminal measuring and connection drawing input.</summary>
    ConnectionInput,

    /// <summary>The splitter between the board and the tools pane.</summary>
    ToolsPaneSplitter,

    /// <summary>The connection layer of a dashboard being designed.</summary>
    DesignerSurface,

    /// <summary>The connection layer of a dashboard being watched.</summary>
    RunnerDisplay,
}

/// <summary>
/// The notice a dashboard surface raises when its browser script refuses a call: the operator is
/// told what no longer works through the feed, and the journal gets one line per surface, so a
/// surface that keeps failing does not flood it.
/// </summary>
public sealed class CanvasInteropNotice
{
    private readonly CanvasInteropLoss _loss;
    private bool _journaled;

    public CanvasInteropNotice(CanvasInteropLoss loss)
    {
        _loss = loss;
    }

    /// <summary>The resource key of the consequence the operator reads, one per loss.</summary>
    public string Key => "Interop_" + _loss;

    /// <summary>Tells the operator what stopped working and journals the refusal once.</summary>
    public void Report(IActionFeed feed, JSException failure, string call, IStringLocalizer words)
    {
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentNullException.ThrowIfNull(words);
        Journal(failure, call);
        feed.Report(words[Key], isError: true);
    }

    /// <summary>Journals the refusal at Warning, only the first time for this surface.</summary>
    public void Journal(JSException failure, string call)
    {
        if (_journaled)
        {
            return;
        }

        _journaled = true;
        AppLog.For(LogSource.Web, "Dashboard canvas").Warning(
            failure, "The browser did not answer '{Call}'; the dashboard's {Loss} no longer works.", call, _loss);
    }
}
