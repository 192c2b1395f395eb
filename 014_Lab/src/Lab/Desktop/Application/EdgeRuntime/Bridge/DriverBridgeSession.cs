using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Serilog;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

/// <summary>
/// The station end of the connection to a driver's helper process: a named pipe the station creates and
/// gives the helper the name of. It carries the calls of one driver to the helper and their answers back.
///
/// The helper's dialect of the bridge and the driver it serves are checked once, before the first call.
/// A helper that goes away mid-run reports as the connection closing, not as a silent success.
/// </summary>
internal sealed class DriverBridgeSession : IAsyncDisposable
{
    /// <summary>How long the helper has to start and connect, launching its runtime included.</summary>
    public static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

    private readonly NamedPipeServerStream _pipe;
    private readonly IDriverBridgeProcess _process;
    private readonly string _driver;
    private readonly ConcurrentDictionary<long, PendingCall> _pending = new();
    private readonly Channel<JsonObject> _outgoing = Channel.CreateUnbounded<JsonObject>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource<string> _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _nextCall;
    private volatile bool _alive = true;
    private int _ending;
    // The shutdown ASKED the helper to stop; any other end of the connection was unexpected.
    private int _closedByStation;
    private static readonly TimeSpan CloseGrace = TimeSpan.FromSeconds(5);
    private static ILogger Journal => AppLog.For(LogSource.Connector);

    private DriverBridgeSession(NamedPipeServerStream pipe, IDriverBridgeProcess process, string driver)
    {
        _pipe = pipe;
        _process = process;
        _driver = driver;
        // Both loops start only after every field is set, because they read _pipe, _pending and
        // _outgoing at once.
        _ = Task.Run(ReadLoopAsync);
        _ = Task.Run(WriteLoopAsync);
        // A helper that dies is heard at once, not at the next call.
        _ = process.Exited.ContinueWith(
            _ => EndAsync(),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    /// <summary>True while the helper can take a call; false once the connection has ended.</summary>
    public bool IsAlive => _alive;

    /// <summary>
    /// True when the END of the connection was the shutdown's own request, and false when the helper
    /// closed it without being asked to — a crash of the helper.
    /// </summary>
    public bool ClosedByStation => Volatile.Read(ref _closedByStation) == 1;

    /// <summary>
    /// Completes with the reason the helper's connection closed. Once the connection has ended, every
    /// call still waiting fails with that reason.
    /// </summary>
    public Task<string> Ended => _ended.Task;

    /// <summary>
    /// Starts the helper without blocking and returns the connection once IT says which driver it serves.
    /// <paramref name="driver"/> is the display name by which messages speak of it; the protocol itself
    /// names the SCHEME, which is what the two ends are checked against.
    /// </summary>
    public static async Task<DriverBridgeSession> OpenAsync(
        string scheme,
        string driver,
        IDriverBridgeLauncher launcher,
        CancellationToken cancellationToken)
    {
        // The process id and a fresh GUID make each pipe name unique, so two sessions or two
        // stations never share a pipe.
        var pipeName = $"QuadaTro.DriverBridge.{Environment.ProcessId}.{Guid.NewGuid():N}";
        var pipe = new NamedPipeServerStream(
            pipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

        IDriverBridgeProcess? process = null;
        try
        {
            process = launcher.Start(pipeName);

            // Waiting for the helper to connect and to say its name is bounded by the same clock: a helper
            // that never ANSWERS must not be able to let the app run away with it.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(StartTimeout);

            var connection = pipe.WaitForConnectionAsync(deadline.Token);
            // A named pipe server may be waited on after it was closed, and that race is expected
            // here rather than a surprise — so the connection attempt must not be left holding an
            // exception nobody observes.
            _ = connection.ContinueWith(
                static wait => wait.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
            // If the helper exits before connecting, its exit code and error output are reported
            // instead of waiting out the whole timeout.
            if (await Task.WhenAny(connection, process.Exited).ConfigureAwait(false) != connection)
            {
                throw new IOException(DriverBridgeSentences.EndedBeforeConnecting(
                    await process.Exited.ConfigureAwait(false),
                    process.ErrorOutput));
            }

            JsonObject? hello;
            try
            {
                await connection.ConfigureAwait(false);
                // A pipe is opened for the user, not for a process: without this check a second process
                // of the same user that learned the name before the helper connected would be talking to
                // the bridge.
                if (NamedPipeClientIdentity.ProcessId(pipe) is not { } speaker || speaker != process.Id)
                {
                    throw new IOException(
                        "a process other than the helper the station started connected to its pipe, so the connection was closed");
                }

                hello = await DriverBridgeWire.ReadAsync(pipe, deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException($"it did not connect to the station within {StartTimeout.TotalSeconds:0} s");
            }

            if (hello is null)
            {
                throw new IOException("it closed its connection before saying which driver it serves");
            }

            // A helper that failed while starting says so in its hello, and that sentence is
            // reported as the cause.
            if (hello["error"]?.GetValue<string>() is { Length: > 0 } roller)
            {
                throw new IOException(roller);
            }

            // A helper speaking another dialect of the bridge is said plainly, rather than as a call that
            // fails somewhere in the middle with a shape the station never wrote.
            if (hello["hello"]?.GetValue<int>() is not 3)
            {
                throw new IOException("it speaks another version of the bridge than this station, so it is not the helper this installation carries");
            }

            // A helper can serve a DIFFERENT driver than the station expected while speaking the same
            // dialect, so the scheme it names is checked against the one asked for.
            if (!string.Equals(hello["scheme"]?.GetValue<string>(), scheme, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException($"it serves '{hello["scheme"]?.GetValue<string>()}' where the station expected '{scheme}'");
            }

            return new DriverBridgeSession(pipe, process, driver);
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            if (process is not null)
            {
                process.Kill();
                process.Dispose();
            }

            throw;
        }
    }

    /// <summary>
    /// Makes one call and waits for its answer. The call is cancellable exactly as an in-process driver's is,
    /// and a cancelled call is told to the helper so it can stop IT rather than only being given up on.
    /// </summary>
    public async Task<JsonObject> CallAsync(string operation, JsonObject call, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_alive)
        {
            throw new DriverBridgeStoppedException(DriverBridgeSentences.NotRunning(_driver));
        }

        var id = Interlocked.Increment(ref _nextCall);
        call["id"] = id;
        call["op"] = operation;
        var pending = new PendingCall(operation);
        _pending[id] = pending;
        // A helper that died between the check above and here will never answer this, and may already
        // have gone through the drain that could (the session's close and this call do not share a lock)
        // — so the call is given up on at once rather than left waiting.
        if (!_alive && _pending.TryRemove(id, out _))
        {
            throw new DriverBridgeStoppedException(DriverBridgeSentences.NotRunning(_driver));
        }

        // The channel is unbounded, so this write does not block. After shutdown it fails quietly,
        // and the drain has already failed the call.
        _outgoing.Writer.TryWrite(call);

        JsonObject answer;
        using (var registration = cancellationToken.CanBeCanceled
            ? cancellationToken.Register(() => GiveUp(id, cancellationToken))
            : default)
        {
            // Cancellation is registered only around the wait. Disposing the registration keeps a
            // later cancellation from sending a cancel for an answered call.
            answer = await pending.Answer.Task.ConfigureAwait(false);
        }

        ReplayLines(answer);
        if (answer["ok"]?.GetValue<bool>() == true)
        {
            // A successful answer with no result object gives an empty object rather than null.
            return answer["result"] as JsonObject ?? new JsonObject();
        }

        var failure = answer["error"] as JsonObject;
        if (failure is null)
        {
            failure = new JsonObject { ["message"] = "The helper process answered with a failure it did not describe." };
        }

        throw DriverBridgeFailure.Rebuild(failure, cancellationToken);
    }

    /// <summary>Tells the helper it may go, then waits for it to leave — killing it if it does not.</summary>
    public async ValueTask DisposeAsync()
    {
        // This is set before EndAsync so the end is recorded as requested and gets the longer
        // grace period.
        Interlocked.Exchange(ref _closedByStation, 1);
        await EndAsync().ConfigureAwait(false);
        // This waits for the first caller's shutdown to finish even when this call to EndAsync
        // returned at once.
        await _ended.Task.ConfigureAwait(false);
        _process.Dispose();
    }

    private void GiveUp(long id, CancellationToken cancellationToken)
    {
        if (_pending.TryRemove(id, out var pending))
        {
            _outgoing.Writer.TryWrite(new JsonObject { ["cancel"] = id });
            pending.Answer.TrySetCanceled(cancellationToken);
        }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            while (await DriverBridgeWire.ReadAsync(_pipe, _stop.Token).ConfigureAwait(false) is { } message)
            {
                if (message["log"] is JsonObject line)
                {
                    DriverBridgeLogs.Replay(line, Journal);
                    continue;
                }

                // A message with neither a log line nor a numeric id answers no call, so it is
                // skipped.
                if (message["id"]?.GetValue<long>() is not { } id)
                {
                    continue;
                }

                // An id no longer in the table belongs to a call that was given up or failed at
                // shutdown. Its answer may still carry something the helper opened, so it goes to
                // Orphaned.
                if (_pending.TryRemove(id, out var pending))
                {
                    pending.Answer.TrySetResult(message);
                }
                else
                {
                    Orphaned(message);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException
            or InvalidDataException or System.Text.Json.JsonException)
        {
            // The pipe closing is the normal end of a helper that went away; the end handling below says so once.
        }

        // However the loop ends, whether the pipe closed, the data was bad or the session was
        // stopped, the waiting calls are then failed through the single end path.
        await EndAsync().ConfigureAwait(false);
    }

    private async Task WriteLoopAsync()
    {
        try
        {
            await foreach (var message in _outgoing.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                await DriverBridgeWire.WriteAsync(_pipe, message, _stop.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // The pipe closing ends the loop; the helper going away is reported where the calls are answered.
        }
    }

    /// <summary>
    /// An answer whose call is no longer waiting. If it acquired an asset the station will never hear of
    /// — a connection the helper opened after the call had already given up — that asset is released, so
    /// the helper is not left holding one nobody will ever close.
    /// </summary>
    private void Orphaned(JsonObject answer)
    {
        ReplayLines(answer);
        if (answer["ok"]?.GetValue<bool>() == true
            && answer["result"] is JsonObject result
            && result["asset"]?.GetValue<int>() is { } asset)
        {
            _outgoing.Writer.TryWrite(new JsonObject
            {
                ["id"] = Interlocked.Increment(ref _nextCall),
                ["op"] = "disconnect",
                ["asset"] = asset,
                ["release"] = true,
            });
        }
    }

    /// <summary>
    /// Writes into the station's journal the log lines the helper recorded while it ran the answered call,
    /// so a failure that crossed the process boundary as a sentence is still investigable.
    /// </summary>
    private static void ReplayLines(JsonObject answer)
    {
        foreach (var node in answer["logs"] as JsonArray ?? [])
        {
            if (node is JsonObject line)
            {
                DriverBridgeLogs.Replay(line, Journal);
            }
        }
    }

    /// <summary>
    /// The helper is gone — the exit, a crash, or a driver that ends the connection from its side.
    /// Told once, to every call still waiting.
    /// </summary>
    private async Task EndAsync()
    {
        // Both loops, the helper's exit continuation and DisposeAsync all reach here, so only the
        // first caller runs the shutdown. Every later caller returns at once, and DisposeAsync
        // then waits on _ended for the first caller to finish.
        if (Interlocked.Exchange(ref _ending, 1) == 1)
        {
            return;
        }

        _alive = false;
        try
        {
            _stop.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // Completing the writer ends WriteLoopAsync. Later TryWrite calls then return false, so no
        // message is queued after the end.
        _outgoing.Writer.TryComplete();
        // Closing the pipe tells the helper to go, and it also ends a read that is still blocked.
        await _pipe.DisposeAsync().ConfigureAwait(false);

        string why;
        try
        {
            // Asking for a stop is given a grace period; a helper that will not stop is killed
            // rather than left running.
            var grace = ClosedByStation ? CloseGrace : TimeSpan.FromSeconds(3);
            why = DriverBridgeSentences.ExitCode(await _process.Exited.WaitAsync(grace).ConfigureAwait(false));
        }
        catch (TimeoutException)
        {
            _process.Kill();
            why = "it closed its connection and was ended";
        }

        // Keys are copied first, and each entry is settled only if TryRemove still finds it. That
        // way a call that ReadLoopAsync or GiveUp has already taken is not completed a second
        // time.
        foreach (var id in _pending.Keys.ToArray())
        {
            if (_pending.TryRemove(id, out var pending))
            {
                pending.Answer.TrySetException(new DriverBridgeStoppedException(
                    DriverBridgeSentences.StoppedDuring(_driver, pending.Operation, why)));
            }
        }

        _ended.TrySetResult(why);
    }

    private sealed class PendingCall
    {
        public PendingCall(string operation)
        {
            Operation = operation;
            Answer = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public string Operation { get; }

        public TaskCompletionSource<JsonObject> Answer { get; }
    }
}

/// <summary>
/// A connection to a driver's helper that ended while a call was still waiting for its answer — the helper
/// itself going away rather than a single call failing. A caller that needs to react to a helper that
/// cannot carry a call any further asks for this type specifically rather than matching on the
/// exception's message.
/// </summary>
public sealed class DriverBridgeStoppedException(string message, Exception? innerException = null)
    : IOException(message, innerException);
