using System;
using Xilium.CefGlue;

namespace Lab.Desktop.Launcher;

public partial class MainWindow
{
    /// <summary>
    /// A <see cref="CefTask"/> that executes a synchronous action on a CEF thread.
    /// </summary>
    private sealed class CefActionTask(Action action) : CefTask
    {
        /// <summary>
        /// Runs the wrapped action on whichever CEF thread the task was posted to; exceptions are
        /// for the action itself to handle.
        /// </summary>
        protected override void Execute() => action();
    }
}
