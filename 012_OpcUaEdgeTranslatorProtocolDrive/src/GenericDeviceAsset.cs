using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The <c>Generic serial and TCP</c> driver's asset for one device. <see cref="ConnectAsync"/>
/// is a no-op and <see cref="DisconnectAsync"/> closes the link, because the link the driver
/// attaches owns its own connection.
///
/// One device's dispatch is single-flight through <see cref="IGenericLink.TakeTurn"/>,
/// because a second message in flight would have its answer matched to the first.
///
/// When a read yields no value, the cause is recorded so that
/// <see cref="ExplainMissingValue"/> can say why; a value clears it.
/// </summary>
internal class GenericDeviceAsset : IAsyncAsset, IAssetReadDiagnostics
{
    /// <summary>The driver's name in refusals and log lines.</summary>
    private const string DriverName = "Generic serial and TCP";

    /// <summary>Refusals, set by whichever read the cycle ran and cleared by a value —
    /// the missing value names its cause beside the asset, since a value merely remains
    /// absent and never says why.</summary>
    private readonly ConcurrentDictionary<string, AssetReadRefusal> _refusals = new(StringComparer.Ordinal);
    private readonly TimeProvider _time;
    private readonly string _assetName;
    private readonly object _rejectionGate = new();

    /// <summary>At most one rejection report a minute: checksum rejection is the
    /// first sign of noise or a wrong speed, and one a second would drown the log.</summary>
    private static readonly TimeSpan RejectionReportInterval = TimeSpan.FromMinutes(1);

    /// <summary>The answer every delivered write shares.</summary>
    private static readonly Task<AssetWriteAnswer> Delivered = Task.FromResult(AssetWriteAnswer.Delivered);

    /// <summary>The link the driver attached; null before that and after a disconnect.</summary>
    private IGenericLink? _link;

    private DateTimeOffset _lastRejectionReport = DateTimeOffset.MinValue;
    private long _rejectedSinceReport;

    internal GenericDeviceAsset(string assetName, GenericEndpoint endpoint, TimeProvider? time = null)
    {
        _assetName = assetName;
        Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        _time = time ?? TimeProvider.System;
        // The session reports rejected frames back through Rejected, so checksum failures are
        // throttled per asset.
        Session = new GenericDeviceSession(endpoint, _time, null, Rejected);
    }

    internal GenericEndpoint Endpoint { get; }

    /// <summary>The framing and the answer matching, on its own so the tests drive it
    /// without a serial port.</summary>
    internal GenericDeviceSession Session { get; }

    public bool IsConnected => _link?.IsConnected ?? false;

    /// <summary>Takes the link the driver created for this device — called by the
    /// driver, which owns its life.</summary>
    internal void Attach(IGenericLink link)
    {
        _link = link ?? throw new ArgumentNullException(nameof(link));
    }

    // The link owns its own connection's life, so connecting is accepted as a no-op.
    public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    public Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // Close the link and keep the refusals, since a missing value names why.
        Interlocked.Exchange(ref _link, null)?.Dispose();
        return Task.CompletedTask;
    }

    public ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            object? value = Read(tag, out DateTime? sourceTimestamp);
            // A source time is passed only with a value; a refused or missing read carries none.
            return new ValueTask<AssetReading>(new AssetReading(value, value is not null ? sourceTimestamp : null));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ValueTask.FromCanceled<AssetReading>(cancellationToken);
        }
        catch (Exception ex)
        {
            return ValueTask.FromException<AssetReading>(ex);
        }
    }

    public Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Write(tag, value, out string? refusal, out WriteRefusal? coded)
                ? Delivered
                : Task.FromResult(AssetWriteAnswer.Refused(refusal, coded));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<AssetWriteAnswer>(cancellationToken);
        }
        catch (Exception ex)
        {
            return Task.FromException<AssetWriteAnswer>(ex);
        }
    }

    /// <summary>This driver carries no commands: a command is a write whose template sends
    /// it.</summary>
    public Task<AssetActionAnswer> ExecuteActionAsync(
        MethodState method, IList<object> inputArgs, CancellationToken cancellationToken) =>
        Task.FromResult(new AssetActionAnswer(
            "This driver carries no commands; write a tag whose template sends the command.",
            new List<object>()));

    private object? Read(AssetTag tag, out DateTime? sourceTimestamp)
    {
        ArgumentNullException.ThrowIfNull(tag);
        sourceTimestamp = null;

        GenericTagAddress address;
        try
        {
            address = tag.ReadAddressOnce(GenericTagAddress.Parse);
        }
        catch (FormatException ex)
        {
            // The address cannot be parsed: the cause names what is wrong, so nobody gets
            // the generic "no usable value"
            return Refuse(tag, $"The {DriverName} driver cannot read the address '{tag.Address}': {ex.Message}");
        }

        // The type check runs before a connection is consulted, so a tag the driver can
        // never serve is told so in either state.
        if (!TryTypeOf(tag.Type, out OpcUaDataType dataType))
        {
            return Refuse(tag, $"The {DriverName} driver does not read a value of type {tag.Type}.");
        }

        GenericMessage message;
        if (address.Mode == GenericTagMode.Listen)
        {
            // Past the device's silence timeout, the silence is the cause
            string? silent = Silent();
            if (silent is not null)
            {
                return Refuse(tag, silent);
            }

            // Registering the listen on every read is what starts ListeningSince, from which
            // silence is measured while the equipment has never spoken.
            Session.Listen(address);
            if (!Session.TryHeard(address.ListenKey, out GenericMessage? heard))
            {
                // No value is shown: the cause says nothing matched yet
                _refusals[tag.Name] = new AssetReadRefusal("No message from the equipment has matched this tag yet.", StillWaiting: true);
                return null;
            }

            message = heard;
            // The value's time is when its message arrived
            sourceTimestamp = message.ReceivedAt.UtcDateTime;
        }
        else
        {
            // The tag's request is sent and the answer it accepts is awaited.
            IGenericLink? link = _link;
            if (link is null || !link.IsConnected)
            {
                // Nothing is recorded while disconnected, so the cause recorded by the last read
                // stays in place.
                return null;
            }

            if (!link.CanSend)
            {
                return Refuse(tag, "This device listens on UDP and sends nothing, so the tag's request cannot be sent.");
            }

            message = Ask(link, address.Request, candidate => address.Accepts(candidate.Bytes, candidate.Text),
                out GenericMessage? other);
            // A null result means the wait ended without an accepted answer; other then holds
            // whatever else arrived, if anything did.
            if (message is null)
            {
                // Naming what the equipment actually sent turns "it is not answering" into
                // a diagnosis.
                string reason = other is not null
                    ? string.Create(CultureInfo.InvariantCulture,
                        $"No answer this tag accepts within {Endpoint.ResponseTimeoutMs} ms; the equipment sent '{other}'.")
                    : string.Create(CultureInfo.InvariantCulture,
                        $"No answer within {Endpoint.ResponseTimeoutMs} ms.");
                return Refuse(tag, reason);
            }
        }

        if (!address.TryExtract(message.Text, out string text, out string? cause))
        {
            return Refuse(tag, cause);
        }

        if (!GenericValueText.TryRead(text, dataType, address.DecimalComma, out object? value, out cause))
        {
            return Refuse(tag, cause);
        }

        // A value ends whatever it was refused for, so a device that starts answering again
        // cannot be read as still failing
        _refusals.TryRemove(tag.Name, out _);
        return value;
    }

    /// <summary>
    /// The cause behind the absent value, when the last read of this tag was refused.
    /// </summary>
    public AssetReadRefusal? ExplainMissingValue(AssetTag tag)
    {
        // A null tag gets no explanation instead of an exception.
        return tag is not null && _refusals.TryGetValue(tag.Name, out AssetReadRefusal? refusal) ? refusal : null;
    }

    private bool Write(
        AssetTag tag,
        object value,
        out string? refusal,
        out WriteRefusal? coded)
    {
        // byte[]: the template's type (GenericWriteTemplate.TryRender)
        byte[] command;
        ArgumentNullException.ThrowIfNull(tag);
        ArgumentNullException.ThrowIfNull(value);
        refusal = null;
        // the refusal a plain receiver (the table row, the inspector) tells the operator,
        // and its code for the caller that must classify it
        coded = null;

        GenericTagAddress address;
        try
        {
            address = tag.ReadAddressOnce(GenericTagAddress.Parse);
        }
        catch (FormatException ex)
        {
            // The address cannot be parsed: the cause names what is wrong, so nobody gets
            // the generic "nothing was delivered"
            refusal = $"The {DriverName} driver cannot write the address '{tag.Address}': {ex.Message}";
            coded = WriteRefusal.For(WriteRefusalReason.AddressNotWritable);
            return false;
        }

        GenericWriteTemplate? template = address.WriteTemplate;
        if (template is null)
        {
            refusal = "This tag has no write template, so nothing is sent.";
            coded = WriteRefusal.For(WriteRefusalReason.AddressNotWritable);
            return false;
        }

        IGenericLink? link = _link;
        if (link is null || !link.CanSend)
        {
            refusal = "This device listens on UDP and sends nothing.";
            coded = WriteRefusal.For(WriteRefusalReason.DeviceTakesNoWrites);
            return false;
        }

        // A template with no value is a fixed command: true sends it and false would send
        // the same thing — answering a return to false with a second copy of the command
        // is never what an operator means
        if (template.PlaceholderCount == 0 && value is bool sent && !sent)
        {
            refusal = "This tag sends a command when true is written; writing false sends nothing.";
            coded = WriteRefusal.For(WriteRefusalReason.CommandOnTrueOnly);
            return false;
        }

        // The value is rendered before the connection is checked, so a value that can never be
        // sent is refused as not convertible whether or not the device is online.
        if (!template.TryRender(value, address.DecimalComma, out command, out refusal))
        {
            coded = WriteRefusal.For(WriteRefusalReason.ValueNotAccepted);
            return false;
        }

        if (!link.IsConnected)
        {
            refusal = "The equipment is not connected.";
            coded = WriteRefusal.For(WriteRefusalReason.NotConnected);
            return false;
        }

        // No acknowledgement is only a send: sent is all that is known about this
        // equipment, so that is all this answers
        if (address.Acknowledgement.Length == 0)
        {
            using IDisposable _ = link.TakeTurn();
            link.Send(command);
            return true;
        }

        // Confirmation is the same ask-and-wait a read is
        if (Ask(link, command, candidate => address.IsAcknowledgement(candidate.Bytes), out GenericMessage? answer)
            is not null)
        {
            return true;
        }

        if (answer is not null)
        {
            refusal = $"The equipment answered '{answer}' instead of the acknowledgement '{GenericBytes.Describe(address.Acknowledgement, 80)}'.";
            // The whole answer is the code when it has any text
            string? answerText = answer.ToString();
            // An answer whose text is empty gets no code, and the operator still sees the readable
            // refusal.
            coded = answerText is { Length: > 0 } ? WriteRefusal.Code(answerText) : null;
            return false;
        }

        // A silent device gives no answer to name, so this becomes a timeout instead of a refusal,
        // and the caller sees it as a faulted task.
        throw new TimeoutException(string.Create(CultureInfo.InvariantCulture,
            $"No acknowledgement within {Endpoint.ResponseTimeoutMs} ms."));
    }

    /// <summary>
    /// The turn, the ask and the registration together — a read and a write both ask, and
    /// having two ways to ask is how one of them gets written wrong.
    /// </summary>
    /// <param name="other">Filled with a message that arrived while waiting but was not
    /// the answer asked for, whether or not the ask succeeded.</param>
    private GenericMessage Ask(
        IGenericLink link, byte[] request, Func<GenericMessage, bool> accept, out GenericMessage? other)
    {
        using IDisposable _ = link.TakeTurn();

        // Leftover bytes from an earlier exchange are dropped before the wait is registered, so a
        // half frame cannot join this answer's bytes and be matched to this request.
        Session.ClearPartial();
        // The wait is registered before the request is sent, so an answer that comes back faster
        // than Send returns still finds a waiter.
        GenericDeviceSession.AnswerWait wait = Session.Expect(accept);
        try
        {
            link.Send(request);
        }
        catch
        {
            // The caller, not the session, owns undoing its own registration
            Session.Cancel(wait);
            throw;
        }

        // The wait runs inside the turn, so no other read or write of this device can send until
        // this answer is matched or the timeout passes.
        return Session.Await(wait, TimeSpan.FromMilliseconds(Endpoint.ResponseTimeoutMs), out other);
    }

    /// <summary>The silence diagnosis, but only past the device's own timeout, which
    /// leaves a device room to pause. Measured from the last message, or from the
    /// listening since when the equipment has never spoken.</summary>
    private string? Silent()
    {
        int seconds = Endpoint.SilenceTimeoutSeconds;
        // Zero or a negative value switches the silence diagnosis off.
        if (seconds <= 0)
        {
            return null;
        }

        DateTimeOffset since = Session.LastMessageAt ?? Session.ListeningSince;
        // Measured on the injected TimeProvider, so tests can move the clock past the timeout
        // without waiting.
        TimeSpan silent = _time.GetUtcNow() - since;
        // Exactly the timeout still counts as within it; with a 30 s timeout, 30.4 s of silence is
        // allowed and 31 s is refused.
        if (silent.TotalSeconds <= seconds)
        {
            return null;
        }

        return string.Create(CultureInfo.InvariantCulture,
            $"Nothing has arrived from the equipment for {silent.TotalSeconds:0} s, past its silence timeout of {seconds} s.");
    }

    private object? Refuse(AssetTag tag, string cause)
    {
        _refusals[tag.Name] = new AssetReadRefusal(cause);
        return null;
    }

    /// <summary>
    /// A frame that failed its checksum, reported once a minute at most and with how many
    /// were dropped since the last one: the first sign of noise or a wrong speed,
    /// and one log line a second would help neither read.
    /// </summary>
    private void Rejected(GenericFrame frame)
    {
        long since;
        lock (_rejectionGate)
        {
            _rejectedSinceReport++;
            DateTimeOffset now = _time.GetUtcNow();
            // The first frame always reports, because the last report starts at MinValue. Later
            // frames inside the minute only count, and the next report carries that count; for
            // example, 59 drops within the minute followed by one after it gives a single line
            // with Count 60.
            if (now - _lastRejectionReport < RejectionReportInterval)
            {
                return;
            }

            since = _rejectedSinceReport;
            // The count is taken and reset under the lock, and the log call stays outside it, so
            // logging never holds up the receiving side that reports the frames.
            _rejectedSinceReport = 0;
            _lastRejectionReport = now;
        }

        AppLog.For(LogSource.Connector, DriverName)
            .ForContext("Device", _assetName)
            .Warning(
                "{Count} message(s) from the equipment failed their checksum and were dropped; the last one: '{Frame}'",
                since, GenericBytes.Describe(frame.Bytes, 80));
    }

    /// <summary>An <see cref="OpcUaDataType"/> from the wire name a tag carries.</summary>
    private static bool TryTypeOf(string type, out OpcUaDataType dataType)
    {
        dataType = type switch
        {
            "Boolean" => OpcUaDataType.Boolean,
            "Integer" => OpcUaDataType.Int32,
            "Long" => OpcUaDataType.Int64,
            "Float" => OpcUaDataType.Float,
            "Double" => OpcUaDataType.Double,
            "String" => OpcUaDataType.String,
            _ => (OpcUaDataType)(-1)
        };
        // A name outside the switch maps to -1, which no member of OpcUaDataType is defined as, so
        // Enum.IsDefined turns an unknown wire name into false instead of a bogus type.
        return Enum.IsDefined(dataType);
    }
}
