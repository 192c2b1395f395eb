using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Configuration;
using Serilog;

namespace Lab.Desktop.Application.EdgeRuntime.Hosting;

/// <summary>
/// The OPC UA stack's message dialog for a station without a console: each message goes to the
/// server log, and a question is answered no, since nobody is there to confirm it.
/// </summary>
internal sealed class ApplicationMessageDlg : IApplicationMessageDlg
{
    private string _message = string.Empty;
    private bool _ask;

    private static ILogger HostLog => AppLog.For(LogSource.Server, "OPC UA host");

    public override void Message(string text, bool ask = false)
    {
        _message = text ?? string.Empty;
        _ask = ask;
    }

    public override Task<bool> ShowAsync()
    {
        HostLog.Information("OPC UA stack: {Message}", _message);
        return Task.FromResult(!_ask);
    }
}
