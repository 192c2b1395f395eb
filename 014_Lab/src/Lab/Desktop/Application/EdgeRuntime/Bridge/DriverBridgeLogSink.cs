using System.Text.Json.Nodes;
using Serilog.Core;
using Serilog.Events;

namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

/// <summary>
/// Where a driver helper process's log lines go: a line written while a call runs goes back with
/// that call's answer, any other line goes to the station on its own as soon as the pipe is
/// attached (lines written before that wait for it).
/// </summary>
internal sealed class DriverBridgeLogSink : ILogEventSink
{
    private static readonly AsyncLocal<CallLines?> Running = new();

    private readonly Lock _gate = new();
    private readonly List<JsonObject> _waiting = [];
    private Action<JsonObject>? _send;

    /// <summary>Sends the waiting lines, then every later line, through <paramref name="send"/>.</summary>
    public void Attach(Action<JsonObject> send)
    {
        ArgumentNullException.ThrowIfNull(send);
        lock (_gate)
        {
            _send = send;
            foreach (var line in _waiting)
            {
                send(new JsonObject { ["log"] = line });
            }

            _waiting.Clear();
        }
    }

    /// <summary>Starts collecting the lines the calling flow writes, until the collection is closed.</summary>
    public static CallLines BeginCall()
    {
        var lines = new CallLines();
        Running.Value = lines;
        return lines;
    }

    public void Emit(LogEvent logEvent)
    {
        var line = Encode(logEvent);
        if (Running.Value is { } call && call.TryAdd(line))
        {
            return;
        }

        lock (_gate)
        {
            if (_send is null)
            {
                _waiting.Add(line);
            }
            else
            {
                _send(new JsonObject { ["log"] = line });
            }
        }
    }

    /// <summary>One log line as it crosses the pipe: its level, text, failure and named values.</summary>
    internal static JsonObject Encode(LogEvent logEvent)
    {
        var properties = new JsonObject();
        foreach (var (name, value) in logEvent.Properties)
        {
            properties[name] = value is ScalarValue { Value: var scalar } ? scalar?.ToString() : value.ToString();
        }

        return new JsonObject
        {
            ["level"] = logEvent.Level.ToString(),
            ["at"] = logEvent.Timestamp.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ["message"] = logEvent.RenderMessage(System.Globalization.CultureInfo.InvariantCulture),
            ["exception"] = logEvent.Exception?.ToString(),
            ["properties"] = properties,
        };
    }

    /// <summary>The lines one call wrote; closed when the call answers, after which its flow's lines go on their own.</summary>
    public sealed class CallLines
    {
        private readonly Lock _gate = new();
        private readonly JsonArray _lines = [];
        private bool _closed;

        internal bool TryAdd(JsonObject line)
        {
            lock (_gate)
            {
                if (_closed)
                {
                    return false;
                }

                _lines.Add(line);
                return true;
            }
        }

        /// <summary>Closes the collection and hands over what it holds.</summary>
        public JsonArray Close()
        {
            lock (_gate)
            {
                _closed = true;
                var lines = new JsonArray();
                foreach (var line in _lines.ToArray())
                {
                    _lines.Remove(line);
                    lines.Add(line);
                }

                return lines;
            }
        }
    }
}
