// Stand-in for Xilium.CefGlue: the runtime's task posting.
// The CEF runtime is never started here (there is no engine), so no thread takes a task and every post fails.
namespace Xilium.CefGlue;

public enum CefThreadId
{
    UI,
}

/// <summary>A task to run on a CEF thread.</summary>
public abstract class CefTask
{
    protected abstract void Execute();
}

public static class CefRuntime
{
    /// <summary>Posts the task to the thread; false when it could not be posted.</summary>
    public static bool PostTask(CefThreadId threadId, CefTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        return false;
    }
}
