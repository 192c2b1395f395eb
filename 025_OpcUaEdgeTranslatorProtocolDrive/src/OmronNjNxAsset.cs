using System.Collections.Concurrent;
using libplctag;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Domain = Lab.Desktop.Domain;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The Omron NJ/NX driver. It does not open a connection of its own: an Omron controller speaks the EtherNet/IP
/// port of the ODVA protocols, so its driver is the Rockwell driver aimed at that port and, for a controller reached
/// through an Ethernet board, at the CPU behind the board.
/// </summary>
/// <remarks>
/// The two differ in what a refused name means. A NJ/NX controller answers for a variable that is not published
/// as though the name did not exist. Such a read is refused at once, carrying the variable's name and the one
/// place the answer is given; a write is refused the same way.
/// </remarks>
internal sealed class OmronNjNxAsset : IAsyncAsset, IAssetReadDiagnostics
{
    /// <summary>The key of the equipment setting a finding names: the variable's Network Publish attribute.</summary>
    internal const string NetworkPublishSetting = "NetworkPublish";

    // The Rockwell driver the reads and writes go through, and the variables the controller did not publish,
    // by the name of the tag that named them.
    private readonly RockwellAsset _cip;
    private readonly ConcurrentDictionary<string, string> _unpublished = new(StringComparer.Ordinal);

    internal OmronNjNxAsset(RockwellAsset cip) => _cip = cip ?? throw new ArgumentNullException(nameof(cip));

    public bool IsConnected => _cip.IsConnected;

    public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
    {
        // A new session starts with no refusals; names refused over an earlier connection would
        // otherwise show up as findings for a controller project that may since have been changed.
        _unpublished.Clear();
        return _cip.ConnectAsync(ipAddress, port, cancellationToken);
    }

    public Task DisconnectAsync(CancellationToken cancellationToken) => _cip.DisconnectAsync(cancellationToken);

    internal void Disconnect() => _cip.Disconnect();

    public async ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        try
        {
            AssetReading reading = await _cip.ReadAsync(tag, cancellationToken).ConfigureAwait(false);
            // A read that succeeds shows the variable is published now, so its earlier refusal is
            // dropped and the finding stops naming this tag.
            _unpublished.TryRemove(tag.Name, out _);
            return reading;
        }
        catch (NotSupportedException failure) when (failure.InnerException is LibPlcTagException cause && IsNoSuchName(cause))
        {
            // Keyed by tag name, so two tags naming the same variable are both listed; the value
            // is the bare variable, which is what the finding groups by.
            _unpublished[tag.Name] = VariableOf(tag.Address);
            // The original failure stays as the inner exception, so the libplctag status is still
            // there for logs.
            throw new NotSupportedException(UnpublishedCause(tag.Address), cause);
        }
    }

    public AssetReadRefusal? ExplainMissingValue(AssetTag tag) => _cip.ExplainMissingValue(tag);

    public async Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object? value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tag);
        try
        {
            var answer = await _cip.WriteAsync(tag, value, cancellationToken).ConfigureAwait(false);
            // Only an accepted write clears the refusal; a write refused for another reason says
            // nothing about whether the variable is published.
            if (answer.Accepted)
                _unpublished.TryRemove(tag.Name, out _);
            return answer;
        }
        catch (LibPlcTagException cause) when (IsNoSuchName(cause))
        {
            // A write reports the refusal as an answer instead of throwing, matching how the
            // Rockwell driver returns its other refusals.
            _unpublished[tag.Name] = VariableOf(tag.Address);
            return AssetWriteAnswer.Refused(
                UnpublishedCause(tag.Address),
                Domain.Components.Communication.Definitions.WriteRefusal.For(Domain.Components.Communication.Primitives.WriteRefusalReason.TargetMissing));
        }
    }

    public Task<AssetActionAnswer> ExecuteActionAsync(
        Opc.Ua.MethodState method,
        IList<object?> inputArgs,
        CancellationToken cancellationToken) => _cip.ExecuteActionAsync(method, inputArgs, cancellationToken);

    /// <summary>
    /// The findings on the controller's settings: one Network Publish finding whose subjects are the variables
    /// refused during this session, each with the tags that named it. None while disconnected or when nothing was refused.
    /// </summary>
    /// <remarks>
    /// libplctag's CIP driver reports a name that is not published as though the name did not exist: the same
    /// <c>ErrorNotFound</c> it reports for a misspelled tag.
    /// </remarks>
    internal IReadOnlyList<Domain.Components.Communication.Configuration.EquipmentSettingFinding> RefusedSettings()
    {
        // Refusals are still held after a disconnect, but they are not reported until a new
        // connection either clears or confirms them.
        if (!IsConnected)
            return [];
        // Groups by variable and sorts variables and tag names ordinally, so the finding keeps the
        // same order for the same refusals, whatever order the dictionary enumerates them in.
        var subjects = _unpublished
            .GroupBy(entry => entry.Value, StringComparer.Ordinal)
            .OrderBy(variable => variable.Key, StringComparer.Ordinal)
            .Select(variable => new Domain.Components.Communication.Configuration.EquipmentSettingSubject(
                variable.Key,
                [.. variable.Select(entry => entry.Key).Order(StringComparer.Ordinal)]))
            .ToList();
        return subjects.Count == 0
            ? []
            : [new Domain.Components.Communication.Configuration.EquipmentSettingFinding(
                Domain.Components.Communication.Primitives.DriverKind.Omron, NetworkPublishSetting, subjects)];
    }

    /// <summary>The variable a tag's address names, without the index or member the read appended.</summary>
    internal static string VariableOf(string address)
    {
        string name = RockwellControllerAddress.Read(address ?? string.Empty).Name;
        // Cuts at the first member or index: "Motor[2].Speed" gives "Motor", because Network
        // Publish is set on the whole variable.
        int delimiter = name.IndexOfAny(['.', '[']);
        // A name that starts with a delimiter, or has none, is returned whole so the variable is
        // never empty by accident.
        return delimiter <= 0 ? name : name[..delimiter];
    }

    /// <summary>The cause a refused read or write carries: the variable's name and where its Network Publish attribute is set.</summary>
    internal static string UnpublishedCause(string address) =>
        $"The Omron NJ/NX controller publishes no variable named '{VariableOf(address)}' (address '{address}'): no global "
        + "variable has that name, or its Network Publish attribute is Do not publish. Check the name; in Sysmac Studio, under Programming > Data > Global Variables, set the variable's Network Publish to Publish Only (or Input or Output for a variable of a tag data link) and transfer the project to the controller (Synchronize).";

    // The answer libplctag gives for a name the controller does not publish; a misspelled name meets the same
    // answer, which the cause names as well.
    private static bool IsNoSuchName(LibPlcTagException failure) =>
        string.Equals(failure.Message, "ErrorNotFound", StringComparison.Ordinal);
}
