/*
 * Starts a driver bridge process on a named pipe, then lets callers await its exit code, read its
 * error output or kill it.
 */
namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

internal interface IDriverBridgeLauncher
{
    IDriverBridgeProcess Start(string pipeName);
}

internal interface IDriverBridgeProcess : IDisposable
{
    int Id { get; }

    Task<int> Exited { get; }

    string ErrorOutput { get; }

    void Kill();
}
