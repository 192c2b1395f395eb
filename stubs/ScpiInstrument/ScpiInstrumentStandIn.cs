// Stand-in for a SCPI instrument (a power supply reached over raw TCP): answers *IDN?, MEAS:VOLT?, VOLT?,
// SYST:ERR? and *OPC?, takes VOLT <value> and *CLS, one line-feed terminated message at a time on 127.0.0.1.
// A header it does not know goes into its error queue as -113, as a real instrument does.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ScpiInstrument;

public sealed class ScpiInstrumentStandIn : IAsyncDisposable
{
    public const string Identity = "Lab Instruments,PSU-1,SN0001,1.2";

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly Queue<string> _errors = new();
    private readonly Task _serving;

    public ScpiInstrumentStandIn()
    {
        _listener.Start();
        _serving = Task.Run(ServeAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The output voltage set; MEAS:VOLT? reads it back.</summary>
    public double Voltage { get; private set; } = 12.5;

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }

            _ = Task.Run(() => TalkAsync(client));
        }
    }

    private async Task TalkAsync(TcpClient client)
    {
        using (client)
        {
            using var reader = new StreamReader(client.GetStream(), Encoding.Latin1);
            var writer = new StreamWriter(client.GetStream(), Encoding.Latin1) { NewLine = "\n", AutoFlush = true };
            try
            {
                while (await reader.ReadLineAsync(_stop.Token) is { } line)
                {
                    if (Answer(line.Trim()) is { } answer)
                    {
                        await writer.WriteLineAsync(answer);
                    }
                }
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
            }
            catch (IOException)
            {
            }
        }
    }

    private string? Answer(string message)
    {
        lock (_errors)
        {
            // Only the exact short headers listed here match, one command per line. The long forms
            // (MEASure:VOLTage?) and semicolon-joined commands that a SCPI instrument accepts fall
            // through to the default case and queue -113.
            string header = message.Split(' ', 2)[0].ToUpperInvariant();
            switch (header)
            {
                case "*IDN?":
                    return Identity;
                case "*OPC?":
                    return "1";
                case "*CLS":
                    _errors.Clear();
                    return null;
                case "MEAS:VOLT?":
                case "VOLT?":
                    return Voltage.ToString("0.000", CultureInfo.InvariantCulture);
                case "SYST:ERR?":
                    return _errors.Count > 0 ? _errors.Dequeue() : "0,\"No error\"";
                case "VOLT" when double.TryParse(message.Split(' ', 2).ElementAtOrDefault(1), NumberStyles.Float, CultureInfo.InvariantCulture, out double volts):
                    Voltage = volts;
                    return null;
                default:
                    // The queue grows without bound here. A SCPI instrument keeps a finite error
                    // queue and replaces its last entry with -350 when it overflows.
                    _errors.Enqueue("-113,\"Undefined header\"");
                    return null;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _serving.ConfigureAwait(false);
        _stop.Dispose();
    }
}
