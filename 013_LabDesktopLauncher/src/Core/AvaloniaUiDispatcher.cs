using Avalonia.Threading;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Launcher.Core;

/// <summary>The shell's UI thread, for the services that must run an action there.</summary>
internal sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}
