using System.Globalization;
using System.Text;

namespace Lab.Desktop.Web.Hosting;

/// <summary>
/// Builds the plain page a host window shows when the address its shell must load is not answering,
/// because the fault is local and the fix is at this machine.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why this is a page at all:</b> a host window opened at the shell's own link would otherwise
/// report a dead address as a browser error. The page is produced in advance because the shell cannot
/// be asked for anything once this machine cannot serve it.
/// </para>
/// <para>
/// The copy is English only.
/// </para>
/// </remarks>
public static class ShellUnavailablePage
{
    /// <summary>
    /// The page as a <c>data:</c> address, so a host window can be turned to it without anything
    /// having to serve it.
    /// </summary>
    public static string BuildDataUrl(int port, string logsDirectory, string reason, bool dark)
    {
        string html = BuildHtml(port, logsDirectory, reason, dark);
        byte[] bytes = Encoding.UTF8.GetBytes(html);
        // Base64 keeps characters such as "#" in the colours or "%" from being read as part of the
        // address itself.
        return "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// The page itself. <paramref name="port"/> is the port that could not be opened; the operating
    /// system's own reason and the log directory are shown only when they were given.
    /// </summary>
    /// <remarks>
    /// <paramref name="dark"/> chooses the dark or light colours of the page.
    /// </remarks>
    public static string BuildHtml(int port, string logsDirectory, string reason, bool dark)
    {
        string paper = dark ? "#0e0e0e" : "#ffffff";
        string ink = dark ? "#ededed" : "#1b1b1b";
        string muted = dark ? "#a8a8a8" : "#5f5f5f";
        string edge = dark ? "#2c2c2c" : "#e2e2e2";
        // Invariant culture keeps the port free of group separators, so 18760 never shows as
        // "18,760" in the page.
        string number = port.ToString(CultureInfo.InvariantCulture);
        StringBuilder page = new();

        page.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">");
        page.Append("<title>Fentatia Lab</title><style>");
        page.Append("html,body{margin:0;height:100%;}");
        page.Append($"body{{background:{paper};color:{ink};");
        page.Append("font-family:'Segoe UI',system-ui,sans-serif;font-size:15px;line-height:1.55;");
        page.Append("display:flex;align-items:center;justify-content:center;padding:32px;}");
        page.Append("main{max-width:560px;}");
        page.Append("h1{font-size:20px;font-weight:600;margin:0 0 14px;}");
        page.Append("p{margin:0 0 12px;}");
        page.Append($"dl{{margin:18px 0 0;padding-top:14px;border-top:1px solid {edge};}}");
        page.Append($"dt{{color:{muted};font-size:13px;margin-top:10px;}}");
        page.Append("dd{margin:2px 0 0;font-family:Consolas,'Cascadia Mono',monospace;font-size:13px;");
        page.Append("word-break:break-all;}");
        page.Append("</style></head><body><main>");
        page.Append("<h1>Fentatia Lab could not open its screen</h1>");
        page.Append("<p>The app is running and your devices are still being read. What is missing is the");
        page.Append(" screen: Fentatia Lab serves its own interface from inside this machine, and the port");
        page.Append(" it needs could not be opened.</p>");
        // The port is an int, so it is put in the page without escaping; the reason and log path
        // below are escaped because they are free text.
        page.Append("<p>Something on this machine is holding port " + number + ". Most often it is a");
        page.Append(" second copy of Fentatia Lab that is already running: close it, and this window opens");
        page.Append(" on its own within a few seconds. It can also be another program, or a port this");
        page.Append(" station was set to that agent access or the OPC UA server is using.</p>");
        page.Append("<p>If you cannot free the port, start this copy with a port of its own: run Fentatia");
        page.Append(" Lab with GANTERLAB_WEB_PORT set to a free number, open the Remote access page, and");
        page.Append(" put the station back on a port that stays free.</p>");
        page.Append("<dl>");
        page.Append("<dt>Port</dt><dd>" + number + "</dd>");

        // Blank or whitespace-only values leave their row out entirely rather than showing an
        // empty entry.
        if (!string.IsNullOrWhiteSpace(reason))
        {
            page.Append("<dt>What the system reported</dt><dd>" + Escape(reason) + "</dd>");
        }

        if (!string.IsNullOrWhiteSpace(logsDirectory))
        {
            page.Append("<dt>Log files</dt><dd>" + Escape(logsDirectory) + "</dd>");
        }

        page.Append("</dl></main></body></html>");
        return page.ToString();
    }

    /// <summary>
    /// The ampersand is replaced first; done later it would turn the "&amp;" of "&amp;lt;" into
    /// "&amp;amp;lt;".
    /// </summary>
    private static string Escape(string text) =>
        text.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
}
