// Stand-in for S7CommPlusDriver's log hook: the library hands each line of its own account of a
// connection to the sink the caller sets; with no sink the lines go nowhere.
namespace S7CommPlusDriver;

public static class S7CommPlusLog
{
    public static Action<string>? Sink { get; set; }
}
