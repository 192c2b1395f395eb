/*
 * Lets chart code run script in the shell and check whether it is ready.
 */
using System.Threading.Tasks;

namespace Lab.Desktop.Launcher.Core.Charting;

public interface IShellChartBridge
{
    bool IsReady { get; }

    Task<string?> ExecuteScriptAsync(string script);
}
