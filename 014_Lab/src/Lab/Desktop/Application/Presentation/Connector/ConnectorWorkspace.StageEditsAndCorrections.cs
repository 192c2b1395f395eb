/*
 * Applies edits to a tag's scale or calibration stage, restores a stage from the stored device,
 * and writes a precomputed two-point correction into one stage. Each write first finds the tag in
 * the tree under `_treeGate` and takes the owning device id. It then marks that device as mutated
 * by this workspace, runs the load or save inside `_configurationMutations.RunSerializedAsync`,
 * and mirrors the stored values back into the tree row. A failed attempt sends a localized message
 * to `_feed`, with exception text redacted using the loaded device's credentials. `Raise` runs
 * only after a successful write. Small helpers also derive station addresses and endpoint keys for
 * device nodes.
 */
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;
using Opc.Ua.Edge.Translator.Models;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ConnectorWorkspace : ObservableState, IDisposable
{
    /// <summary>
    /// Returns true only when the edit was saved; every false path except the rejected-stage check
    /// also reports through `_feed`.
    /// </summary>
    public async Task<bool> ApplyStageEditAsync(ChannelNode requestedTag, NumericTransformStage stage)
    {
        ArgumentNullException.ThrowIfNull(requestedTag);
        // Only the Scale and Calibration stages can be edited; any other stage returns false
        // without a message or a reload.
        if (stage is not (NumericTransformStage.Scale or NumericTransformStage.Calibration))
        {
            return false;
        }

        // Resolve the owning device from the presented tag and hold that identity while the
        // configuration mutation gate runs the save.
        Guid deviceId;
        using (_treeGate.EnterScope())
        {
            var owner = FindTagById(requestedTag.Id);
            if (owner.Device is null || owner.Tag is null)
            {
                _feed.Report(_text["Stage_TagGone"], true);
                return false;
            }

            deviceId = owner.Device.Id;
        }

        // The self-mutation mark covers the device for the rest of the method, including the save
        // and any reload after a failure, and is released when the method returns.
        using var mark = MarkSelfMutation([deviceId]);

        Device? candidateDevice = null;
        string? refusal = null;
        try
        {
            // Enter the mutation section before matching the presented tag by identity or composing the
            // candidate.
            if (!await _configurationMutations.RunSerializedAsync(() =>
                {
                    // Clears the captured refusal so that a message reported after a false result
                    // comes only from this run of the delegate.
                    refusal = null;
                    // The tree gate is taken by hand rather than with `using`, so it can be
                    // released on both branches before the save starts and is not held while
                    // `DoSaveAsync` runs.
                    var metadata = _treeGate.EnterScope();
                    var owner = FindTagById(requestedTag.Id);
                    if (owner.Device is not { } device || owner.Tag is not { } tag)
                    {
                        refusal = _text["Stage_TagGone"];
                        metadata.Dispose();
                        return Task.FromResult(false);
                    }

                    // The values to store come from the tree row, which holds the user's pending
                    // edit for this stage.
                    var (enabled, factor, offset) = ReadStage(tag, stage);
                    metadata.Dispose();
                    // A null result from `Normalize` refuses the edit with the same tag-gone text
                    // used when the tag cannot be found.
                    var normalized = NumericTransform.Normalize(enabled, factor, offset);
                    if (normalized is null)
                    {
                        refusal = _text["Stage_TagGone"];
                        return Task.FromResult(false);
                    }

                    var (candidateEnabled, candidateFactor, candidateOffset) = normalized.Value;
                    return DoSaveAsync(device.Id, device =>
                    {
                        // Keeps the device being saved so the catch block can redact its username,
                        // password and bearer token from any exception text.
                        candidateDevice = device;
                        // Every tag in the candidate whose id equals the requested id gets the
                        // normalized stage; the device's other tags and the other stage are left
                        // untouched.
                        foreach (var candidate in device.Tags)
                        {
                            if (candidate.Id == requestedTag.Id)
                            {
                                WriteStage(candidate, stage, (candidateEnabled, candidateFactor, candidateOffset));
                            }
                        }

                        return Task.CompletedTask;
                    }, () =>
                    {
                        // Converge only the row this edit named.
                        using var metadataAfter = _treeGate.EnterScope();
                        var addressed = FindTagById(requestedTag.Id).Tag;
                        if (addressed is not null)
                        {
                            // After the save, only the addressed row in the tree is rewritten,
                            // using the normalized values that were stored.
                            WriteStage(addressed, stage, (candidateEnabled, candidateFactor, candidateOffset));
                        }
                    });
                })
                .ConfigureAwait(false))
            {
                // Falls back to the generic not-saved text when the mutation section returned
                // false without setting a refusal, then reloads so the tree row shows the stored
                // values again instead of the rejected edit.
                _feed.Report(refusal ?? _text["Stage_NotSaved"], true);
                await ReloadStageAsync(requestedTag, stage);
                return false;
            }
        }
        catch (Exception ex)
        {
            // When the failure came before `DoSaveAsync` handed over a candidate, the exception
            // text is reported without redaction.
            var writeRefusalText = WriteRefusalText(ex);
            var writeCandidate = candidateDevice;
            var writeRefusal = writeCandidate is null ? writeRefusalText : new AssetCredentials(
                writeCandidate.Username, writeCandidate.Password, writeCandidate.BearerToken).Redact(writeRefusalText);
            _feed.Report(_text["Stage_EditNotSaved", writeRefusal], true);
            await ReloadStageAsync(requestedTag, stage);
            return false;
        }

        // Observers are notified only after a successful save.
        Raise();
        return true;
    }

    /// <summary>
    /// Overwrites the tree row's stage with the value held in the store, discarding any unsaved
    /// edit to that stage.
    /// </summary>
    public async Task ReloadStageAsync(ChannelNode requestedTag, NumericTransformStage stage)
    {
        ArgumentNullException.ThrowIfNull(requestedTag);

        Guid deviceId;
        using (_treeGate.EnterScope())
        {
            var owner = FindTagById(requestedTag.Id);
            if (owner.Device is null || owner.Tag is null)
            {
                _feed.Report(_text["Stage_TagGone"], true);
                return;
            }

            deviceId = owner.Device.Id;
        }

        // The store load runs outside the tree gate; the row is looked up again afterwards because
        // the tree may have changed while the load was awaited.
        var loaded = await LoadDeviceFromStoreAsync(deviceId).ConfigureAwait(false);
        if (loaded is null)
        {
            _feed.Report(_text["Stage_TagGone"], true);
            return;
        }

        // The reload reports a tag that no longer exists in the store. Otherwise it writes the
        // stored stage values back into the tree row.
        var tag = loaded.Tags.FirstOrDefault(candidate => candidate.Id == requestedTag.Id);
        if (tag is null)
        {
            // The device still exists, but the store no longer holds this tag, so the tree row is
            // left unchanged and a different message is shown.
            _feed.Report(_text["Stage_CleanedUp"], true);
            return;
        }

        using (_treeGate.EnterScope())
        {
            var row = FindTagById(requestedTag.Id).Tag;
            if (row is not null)
            {
                // Reads the stage from the stored `Tag` and writes it into the tree's
                // `ChannelNode`; only the requested stage is replaced.
                WriteStage(row, stage, ReadStage(tag, stage));
            }
        }
    }

    /// <summary>
    /// Any stage other than Scale reads the calibration fields, so callers must pass only Scale or
    /// Calibration to get a meaningful result.
    /// </summary>
    private static (bool Enabled, double Factor, double Offset) ReadStage(ChannelNode tag, NumericTransformStage stage)
        => stage == NumericTransformStage.Scale
            ? (tag.ScaleEnabled, tag.ScaleFactor, tag.ScaleOffset)
            : (tag.CalibrationEnabled, tag.CalibrationFactor, tag.CalibrationOffset);

    /// <summary>
    /// Store-side twin of the tree reader, with the same mapping of any non-Scale stage to the
    /// calibration fields.
    /// </summary>
    private static (bool Enabled, double Factor, double Offset) ReadStage(Tag tag, NumericTransformStage stage)
        => stage == NumericTransformStage.Scale
            ? (tag.ScaleEnabled, tag.ScaleFactor, tag.ScaleOffset)
            : (tag.CalibrationEnabled, tag.CalibrationFactor, tag.CalibrationOffset);

    /// <summary>
    /// Writes enabled, factor and offset together, so the row never mixes values from two different
    /// sources; any non-Scale stage writes calibration.
    /// </summary>
    private static void WriteStage(ChannelNode tag, NumericTransformStage stage, (bool Enabled, double Factor, double Offset) value)
    {
        if (stage == NumericTransformStage.Scale)
        {
            tag.ScaleEnabled = value.Enabled;
            tag.ScaleFactor = value.Factor;
            tag.ScaleOffset = value.Offset;
        }
        else
        {
            tag.CalibrationEnabled = value.Enabled;
            tag.CalibrationFactor = value.Factor;
            tag.CalibrationOffset = value.Offset;
        }
    }

    private static void WriteStage(Tag tag, NumericTransformStage stage, (bool Enabled, double Factor, double Offset) value)
    {
        if (stage == NumericTransformStage.Scale)
        {
            tag.ScaleEnabled = value.Enabled;
            tag.ScaleFactor = value.Factor;
            tag.ScaleOffset = value.Offset;
        }
        else
        {
            tag.CalibrationEnabled = value.Enabled;
            tag.CalibrationFactor = value.Factor;
            tag.CalibrationOffset = value.Offset;
        }
    }

    /// <summary>
    /// Returns null when the node does not show an AMS Net Id; otherwise returns whatever
    /// `StationAddress.TowardLiteral` derives from the host.
    /// </summary>
    public string? StationAddressFor(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (!device.ShowAmsNetId)
        {
            return null;
        }

        return StationAddress.TowardLiteral(device.Host);
    }

    public string? PlcAmsNetIdFor(DeviceNode device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // The host must parse as an IPv4 literal after trimming; host names, IPv6 addresses, blank
        // hosts and null hosts all give null.
        if (!device.ShowAmsNetId || !IPAddress.TryParse(device.Host?.Trim(), out var address)
            || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return null;
        }

        return address?.ToString() + ".1.1";
    }

    /// <summary>
    /// Stores the offline-computed correction into the selected, still-active tag.
    /// </summary>
    public async Task<bool> ApplyTwoPointCorrectionAsync(ChannelNode requestedTag, TwoPointCorrection correction)
    {
        ArgumentNullException.ThrowIfNull(requestedTag);
        // Values that fail validation are refused before any lookup or locking happens.
        if (!IsSafeCorrection(correction))
        {
            _feed.Report(_text["TwoPoint_NotSafe"], true);
            return false;
        }

        // The matched tag comes from the presented tag, so resolve it once up front by identity.
        Guid deviceId = default;
        string? refusal = null;
        using (_treeGate.EnterScope())
        {
            var owner = FindTagById(requestedTag.Id);
            if (owner.Device is null || owner.Tag is null)
            {
                refusal = _text["TwoPoint_TagGone"];
            }
            else if (!MatchesBaseline(owner.Tag, correction))
            {
                refusal = _text["TwoPoint_BaselineMoved"];
            }
            else
            {
                deviceId = owner.Device.Id;
            }
        }

        if (refusal is not null)
        {
            _feed.Report(refusal, true);
            return false;
        }

        using var mark = MarkSelfMutation([deviceId]);

        Device? candidateDevice = null;
        try
        {
            if (!await _configurationMutations.RunSerializedAsync(async () =>
                {
                    refusal = null;
                    // Each run reloads the device from the store, so the comparisons below use
                    // current stored data and not the copy in the tree.
                    var loaded = await LoadDeviceFromStoreAsync(deviceId).ConfigureAwait(false);
                    if (loaded is null)
                    {
                        refusal = _text["TwoPoint_DeviceGone"];
                        return false;
                    }

                    var liveTag = loaded.Tags.FirstOrDefault(tag => tag.Id == requestedTag.Id);
                    if (liveTag is null)
                    {
                        refusal = _text["TwoPoint_TagGoneInStore"];
                        return false;
                    }

                    bool hasPendingSave;
                    using (_treeGate.EnterScope())
                    {
                        // The tree row is checked a second time inside the serialized section
                        // because it may have changed between the first check and entering the
                        // section.
                        var owner = FindTagById(requestedTag.Id);
                        if (owner.Device is null || owner.Tag is null)
                        {
                            refusal = _text["TwoPoint_TagGone"];
                            return false;
                        }

                        if (!MatchesBaseline(owner.Tag, correction))
                        {
                            refusal = _text["TwoPoint_BaselineMoved"];
                            return false;
                        }
                        hasPendingSave = HasPendingSave(deviceId);
                    }

                    // A stored stage that differs from the baseline is refused only when the
                    // device has no pending save; the tree row has already passed the same
                    // baseline check above.
                    if (!MatchesBaseline(liveTag, correction) && !hasPendingSave)
                    {
                        refusal = _text["TwoPoint_StoredBaselineMoved"];
                        return false;
                    }

                    // Publishing the loaded device here lets the catch block redact its
                    // credentials if `ApplyCandidate` or the save throws.
                    candidateDevice = loaded;
                    var candidate = candidateDevice.Tags.FirstOrDefault(tag => tag.Id == requestedTag.Id);
                    if (candidate is null)
                    {
                        refusal = _text["TwoPoint_TagGoneInStore"];
                        return false;
                    }

                    // The stored device is changed and saved first; the tree row is updated only
                    // after `SaveDeviceAsync` completes, and the update is skipped if the row has
                    // since disappeared.
                    ApplyCandidate(candidate, correction);
                    await _provisioning.SaveDeviceAsync(candidateDevice).ConfigureAwait(false);
                    using (_treeGate.EnterScope())
                    {
                        var owner = FindTagById(requestedTag.Id);
                        if (owner.Tag is not null)
                        {
                            ApplyCandidate(owner.Tag, correction);
                        }
                    }

                    return true;
                })
                .ConfigureAwait(false))
            {
                // Unlike a stage edit, a refused correction does not reload the row; the tree
                // keeps whatever it currently shows.
                _feed.Report(refusal ?? _text["TwoPoint_NotApplied"], true);
                return false;
            }
        }
        catch (Exception ex)
        {
            string writeRefusalText = WriteRefusalText(ex);
            // The `is var` pattern always matches, so whenever a candidate was loaded the
            // exception text is redacted with its credentials.
            string writeRefusal = candidateDevice is null ? writeRefusalText : new AssetCredentials(
                candidateDevice.Username,
                candidateDevice.Password,
                candidateDevice.BearerToken) is var writeCredentials
                    ? writeCredentials.Redact(writeRefusalText)
                    : writeRefusalText;
            _feed.Report(_text["TwoPoint_AdjustmentNotApplied", writeRefusal], true);
            return false;
        }

        Raise();
        return true;
    }

    /// <summary>
    /// Searches every device in every group for the first channel with the id and returns it with
    /// its owner, or (null, null) when none matches; callers hold `_treeGate` while it reads the
    /// tree.
    /// </summary>
    private (DeviceNode? Device, ChannelNode? Tag) FindTagById(Guid tagId)
    {
        foreach (var device in _groups.SelectMany(group => group.Devices))
        {
            var tag = device.Channels.FirstOrDefault(candidate => candidate.Id == tagId);
            if (tag is not null)
            {
                return (device, tag);
            }
        }

        return (null, null);
    }

    private static bool MatchesBaseline(ChannelNode tag, TwoPointCorrection correction)
    {
        // An unlisted stage reads as disabled, so through the effective values computed below it
        // compares as factor 1 and offset 0.
        var (enabled, factor, offset) = correction.Stage switch
        {
            NumericTransformStage.Scale => (tag.ScaleEnabled, tag.ScaleFactor, tag.ScaleOffset),
            NumericTransformStage.Calibration => (tag.CalibrationEnabled, tag.CalibrationFactor, tag.CalibrationOffset),
            _ => (false, double.NaN, double.NaN),
        };
        return MatchesBaseline(enabled, factor, offset, correction);
    }

    private static bool MatchesBaseline(Tag tag, TwoPointCorrection correction)
    {
        var (enabled, factor, offset) = correction.Stage switch
        {
            NumericTransformStage.Scale => (tag.ScaleEnabled, tag.ScaleFactor, tag.ScaleOffset),
            NumericTransformStage.Calibration => (tag.CalibrationEnabled, tag.CalibrationFactor, tag.CalibrationOffset),
            _ => (false, double.NaN, double.NaN),
        };
        return MatchesBaseline(enabled, factor, offset, correction);
    }

    /// <summary>
    /// Compares a stage against the correction's baseline after turning a disabled stage into the
    /// identity transform.
    /// </summary>
    private static bool MatchesBaseline(bool enabled, double factor, double offset, TwoPointCorrection correction)
    {
        if (enabled != correction.BaselineEnabled)
        {
            return false;
        }

        // A disabled stage counts as factor 1 and offset 0 whatever is stored; for example,
        // disabled with factor 2.5 and offset 3 matches a baseline of (false, 1, 0).
        var effectiveFactor = enabled ? factor : 1d;
        var effectiveOffset = enabled ? offset : 0d;
        // Uses exact `double.Equals` comparison with no tolerance, so a baseline that differs only
        // in the last bit is treated as moved.
        return effectiveFactor.Equals(correction.BaselineFactor) && effectiveOffset.Equals(correction.BaselineOffset);
    }

    /// <summary>
    /// Every factor and offset must be finite. A disabled baseline must be exactly 1 and 0,
    /// matching the identity used by `MatchesBaseline`. An enabled baseline factor and the
    /// candidate factor must be non-zero with a finite reciprocal; for example, 1e-320 is non-zero,
    /// but 1 / 1e-320 overflows to infinity and is rejected.
    /// </summary>
    private static bool IsSafeCorrection(TwoPointCorrection correction)
    {
        return Enum.IsDefined(correction.Stage)
               && double.IsFinite(correction.BaselineFactor)
               && double.IsFinite(correction.BaselineOffset)
               && (correction.BaselineEnabled || correction.BaselineFactor == 1d && correction.BaselineOffset == 0d)
               && (!correction.BaselineEnabled || correction.BaselineFactor != 0d && double.IsFinite(1d / correction.BaselineFactor))
               && double.IsFinite(correction.CorrectionFactor)
               && double.IsFinite(correction.CorrectionOffset)
               && double.IsFinite(correction.CandidateFactor)
               && double.IsFinite(correction.CandidateOffset)
               && correction.CandidateFactor != 0d
               && double.IsFinite(1d / correction.CandidateFactor);
    }

    /// <summary>
    /// Always enables the stage, even when the baseline was disabled, and sets the candidate factor
    /// and offset; any stage other than Scale or Calibration throws.
    /// </summary>
    private static void ApplyCandidate(Tag tag, TwoPointCorrection correction)
    {
        switch (correction.Stage)
        {
            case NumericTransformStage.Scale:
                tag.ScaleEnabled = true;
                tag.ScaleFactor = correction.CandidateFactor;
                tag.ScaleOffset = correction.CandidateOffset;
                break;
            case NumericTransformStage.Calibration:
                tag.CalibrationEnabled = true;
                tag.CalibrationFactor = correction.CandidateFactor;
                tag.CalibrationOffset = correction.CandidateOffset;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(correction), "Unsupported numeric transform stage.");
        }
    }

    /// <summary>
    /// Tree-side counterpart, used after the store save so the row shows the same candidate values
    /// that were saved.
    /// </summary>
    private static void ApplyCandidate(ChannelNode tag, TwoPointCorrection correction)
    {
        switch (correction.Stage)
        {
            case NumericTransformStage.Scale:
                tag.ScaleEnabled = true;
                tag.ScaleFactor = correction.CandidateFactor;
                tag.ScaleOffset = correction.CandidateOffset;
                break;
            case NumericTransformStage.Calibration:
                tag.CalibrationEnabled = true;
                tag.CalibrationFactor = correction.CandidateFactor;
                tag.CalibrationOffset = correction.CandidateOffset;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(correction), "Unsupported numeric transform stage.");
        }
    }

    private static readonly TimeSpan UnplacedLineLifetime = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Only an `ArgumentException` from normalization becomes null, meaning the node has no usable
    /// endpoint key; any other exception propagates to the caller.
    /// </summary>
    internal static string? EndpointKeyOf(DeviceNode node)
    {
        try
        {
            return ModbusTcpEndpoint.NormalizeEndpointKey(node.Host, node.Port);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Ties a self-mutation mark to a `using` block: the constructor enters the mark for the
    /// subject ids, and `Dispose` leaves it with the same array.
    /// </summary>
    private sealed class SelfMutationScope : IDisposable
    {
        private readonly ConnectorWorkspace _workspace;
        private readonly Guid[] _subjectIds;

        internal SelfMutationScope(ConnectorWorkspace workspace, Guid[] subjectIds)
        {
            _workspace = workspace;
            _subjectIds = subjectIds;
            workspace.EnterSelfMutation(subjectIds);
        }

        public void Dispose() => _workspace.LeaveSelfMutation(_subjectIds);
    }
}
