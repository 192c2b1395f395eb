/*
 * Serves one Siemens CPU's named variables as tags. OpenAsync checks the TLS libraries and the
 * ISO-on-TCP port, connects through the client, and builds a catalog from the browsed variable
 * list; reads and writes then look each tag's address up in that catalog and reach the CPU by the
 * variable's access sequence. One semaphore lets only one of open, disconnect, read or write run
 * at a time, because they share the client, the catalog and the open flag. Each read keeps the
 * text length and DTL stamp the decoder found, and the next write of that variable passes them to
 * the encoder. A refused read keeps its reason for ExplainMissingValue until a later good read
 * clears it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using S7CommPlusDriver;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// A Siemens S7-1200 or S7-1500 read by variable name over the access by name (S7CommPlus, TLS): the CPU's
/// variables are listed when it connects, and each tag names one of them.
/// </summary>
internal sealed class SiemensNameAsset : IAsyncAsset, IAssetReadDiagnostics
{
    private readonly IS7CommPlusClient _client;
    private readonly SiemensEndpoint _endpoint;
    private readonly AssetCredentials? _credentials;
    /// <summary>
    /// Taken by OpenAsync, DisconnectAsync, ReadAsync and WriteAsync, so only one call at a time
    /// reaches the client.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly S7ReadRefusals _refusals = new();
    /// <summary>What the last read of a variable found that its write needs: a text's declared length, a DTL's interface stamp.</summary>
    private readonly ConcurrentDictionary<string, (int? DeclaredLength, ulong? DtlStamp)> _layouts = new(StringComparer.Ordinal);
    /// <summary>
    /// Null until the first OpenAsync succeeds. Variable dereferences it without a check, so it may
    /// only be reached after _open has been seen true, which OpenAsync sets after this field.
    /// </summary>
    private S7NameCatalog? _catalog;
    /// <summary>
    /// Volatile because IsConnected reads it without taking the gate.
    /// </summary>
    private volatile bool _open;

    internal SiemensNameAsset(IS7CommPlusClient client, SiemensEndpoint endpoint, AssetCredentials? credentials)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        _credentials = credentials;
    }

    public bool IsConnected => _open;

    /// <summary>Why a device read by name cannot open without the TLS libraries, naming the missing ones.</summary>
    internal static string MissingTlsCause(IReadOnlyList<string> missing) =>
        "the access by name runs over TLS, and OpenSSL's " + string.Join(" and ", missing)
        + (missing.Count == 1 ? " is" : " are") + " missing from the driver's folder (" + S7CommPlusClient.LibraryFolder
        + "); reinstall the station";

    /// <summary>Why a CPU does not take the access by name, with what the plant can do about it.</summary>
    internal static string NoNameAccessCause(string cause) =>
        cause + ". Only an S7-1200 (firmware 4.0 or later) or an S7-1500 is read by name; read any other CPU by address "
        + "(S7comm), with PUT/GET allowed in its protection settings";

    /// <summary>The connection is opened by the driver before the asset is handed up.</summary>
    public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Checks the TLS libraries and that the CPU answers on ISO-on-TCP, opens the access by name and lists the CPU's
    /// variables; every refusal throws with the CPU's own reason.
    /// </summary>
    internal async Task OpenAsync(CancellationToken cancellationToken)
    {
        var host = _endpoint.DialedHost;
        // Checked before any network traffic, so a station without the libraries fails at once
        // with the file names rather than with a TLS error.
        var missing = _client.MissingTlsLibraries();
        if (missing is { Count: > 0 })
        {
            throw new IOException("The CPU at " + host + " cannot be read by name: " + MissingTlsCause(missing) + ".");
        }

        // A non-null answer is the reason the port refused; null lets the open go on.
        if (await _client.ReachAsync(host, cancellationToken).ConfigureAwait(false) is { } refused)
        {
            throw new IOException($"The CPU at {host} does not answer on TCP port {S7CommPlusClient.IsoOnTcpPort} (ISO-on-TCP): {refused}.");
        }

        S7CommPlusJournal.Attach();
        // Taken only after the two checks, so a failing check never holds up reads on the gate.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Connect and Browse are blocking calls, so they run on the thread pool. They get
            // CancellationToken.None, so once the gate is held the connect and browse run to the
            // end; the caller's token only cancels the wait for the gate.
            var catalog = await Task.Run(() =>
            {
                // Without credentials, both the password and the user name are empty strings.
                var outcome = _client.Connect(host, _credentials?.Password ?? string.Empty, _credentials?.Username ?? string.Empty);
                // Only the three refusals throw; any other result goes on to list the variables.
                switch (outcome.Result)
                {
                    case S7NameConnectResult.NoNameAccess:
                        throw new IOException("The CPU at " + host + " cannot be read by name: " + NoNameAccessCause(outcome.Cause) + ".");
                    case S7NameConnectResult.PasswordRefused:
                        throw new UnauthorizedAccessException($"The CPU at {host} cannot be read by name: {outcome.Cause}.");
                    case S7NameConnectResult.Failed:
                        throw new IOException("The CPU at " + host + " cannot be read by name: " + outcome.Cause + ".");
                }

                var code = _client.Browse(out var variables);
                if (code != 0)
                {
                    // The session just opened is closed before throwing, so the CPU is not left
                    // connected while _open stays false.
                    _client.Disconnect();
                    throw new IOException($"The CPU at {host} did not list its variables: {S7CommPlusDriver.S7Client.ErrorText(code).Trim()}.");
                }

                // A null list gives an empty catalog, so every tag then finds no variable.
                return S7NameCatalog.From(variables ?? new List<VarInfo>());
            }, CancellationToken.None).ConfigureAwait(false);
            _catalog = catalog;
            // Layouts from an earlier session are dropped, so a write only uses lengths and stamps
            // read over this connection.
            _layouts.Clear();
            // Set last, after the catalog is in place, so any read or write that sees it open
            // finds a catalog.
            _open = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // The caller's token is not passed, so a disconnect always waits for a running read or
        // write to finish and is never abandoned half-way.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            _open = false;
            _client.Disconnect();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A closed asset answers with no value and records no refusal.
            if (!_open)
            {
                return new AssetReading(null);
            }

            if (Variable(tag, out var cause) is not { } variable)
            {
                _refusals.Hold(tag, cause!);
                return new AssetReading(null);
            }

            var code = _client.ReadValues([new ItemAddress(variable.AccessSequence)], out var values, out var errors);
            // A read counts only when the call code is zero, the first item's error is zero, and a
            // first value exists.
            if (code != 0 || errors is not [0UL, ..] || values is not [var raw, ..])
            {
                // The call code wins when it is not zero, read as unsigned: a code of -5 shows as
                // 0xFFFFFFFB. Otherwise the first item error is used, or 0 when there is none.
                var error = code != 0 ? (ulong)(uint)code : errors is [var first, ..] ? first : 0UL;
                _refusals.Hold(tag, string.Create(CultureInfo.InvariantCulture,
                    $"the CPU did not read the variable {variable.Name} (error 0x{error:X})."));
                return new AssetReading(null);
            }

            var value = S7NameValues.Decode(variable, raw, out var declaredLength, out var dtlStamp);
            // Stored before the null check, so the layout the decoder found is kept even when no
            // value came out of it.
            _layouts[variable.Name] = (declaredLength, dtlStamp);
            if (value is null)
            {
                _refusals.Hold(tag, $"the CPU's answer for the {variable.TypeName} variable {variable.Name} holds no value the driver reads.");
                return new AssetReading(null);
            }

            // A good read clears any reason held for this tag.
            _refusals.Forget(tag);
            return new AssetReading(value);
        }
        finally
        {
            _gate.Release();
        }
    }

    public AssetReadRefusal? ExplainMissingValue(AssetTag tag) => _refusals.Explain(tag);

    public async Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!_open)
            {
                // Unlike a read, a write on a closed asset answers with a coded refusal.
                return AssetWriteAnswer.Refused("the CPU is not connected.", WriteRefusal.For(WriteRefusalReason.NotConnected));
            }

            if (Variable(tag, out var cause) is not { } variable)
            {
                return AssetWriteAnswer.Refused(cause, WriteRefusal.For(WriteRefusalReason.TargetMissing));
            }

            // Checked before encoding, so a read-only variable is refused without building a
            // value.
            if (variable.HmiReadonly)
            {
                return AssetWriteAnswer.Refused($"the variable {variable.Name} is read-only from HMI in the PLC.",
                    WriteRefusal.For(WriteRefusalReason.ReadOnlyPoint));
            }

            // Without an earlier read of this variable, both the length and the stamp are null.
            var layout = _layouts.TryGetValue(variable.Name, out var held) ? held : default;
            var encoding = S7NameValues.Encode(variable, value, layout.DeclaredLength, layout.DtlStamp);
            // A value that cannot be encoded is refused with the encoder's own reason and code.
            if (encoding.Value is not { } wire)
            {
                return AssetWriteAnswer.Refused(encoding.Cause, encoding.Coded);
            }

            var code = _client.WriteValues([new ItemAddress(variable.AccessSequence)], [wire], out var errors);
            if (code == 0 && errors is [0UL, ..])
            {
                return AssetWriteAnswer.Delivered;
            }

            // The error is picked as in ReadAsync: first the call code, then the first item error,
            // then 0.
            var error = code != 0 ? (ulong)(uint)code : errors is [var first, ..] ? first : 0UL;
            var text = string.Create(CultureInfo.InvariantCulture, $"0x{error:X}");
            return AssetWriteAnswer.Refused($"the CPU refused the write of {variable.Name} (error {text}).", WriteRefusal.Code(text));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>A CPU read by name takes no commands.</summary>
    public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken) =>
        Task.FromResult(new AssetActionAnswer("A Siemens CPU read by name takes no commands.", new List<object?>()));

    /// <summary>The variable a tag names, or why there is none.</summary>
    private S7NameVariable? Variable(AssetTag tag, out string? cause)
    {
        cause = null;
        // A tag with no address is looked up as the empty name.
        var name = tag.Address ?? string.Empty;
        // When the name is not a variable, Find can still report through dtl the DTL variable that
        // the name is a field of.
        if (_catalog!.Find(name, out var dtl) is { } variable)
        {
            return variable;
        }

        cause = dtl is not null
            ? $"'{name}' is a field of the DTL variable {dtl}, which the driver reads whole."
            : $"the CPU holds no variable '{name}' that is visible and accessible from HMI.";
        return null;
    }
}
