using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Pages;

/// <summary>
/// <c>Connector</c> view of the host: interaction state and user commands of the
/// communication drivers. The workspace state is reached via <see cref="State"/>.
/// </summary>
public partial class Connector : ObservingComponent
{
#region Discovery

    /// <summary>
    /// Scans one device for its tags through the driver of that device. Pending edits of
    /// the device are saved first; a refused save aborts the scan. The first device the
    /// discovery yields is the scan's target; its tags become the device scan. A run that
    /// was superseded by a later one reports nothing.
    /// </summary>
    private async Task RunDeviceScanAsync(DeviceNode device)
    {
        if (ConfigureRefused())
        {
            return;
        }
        // Discovery waits while Matter pairing runs, so the two never share the driver.
        if (_isPairingMatter)
        {
            Report(L["Discovery_WaitPairingBeforeStart"], false);
            return;
        }
        if (_isDiscovering || !State.OffersDeviceTagScan(device) ||
            State.FindDriverOf(device) is not { } driver ||
            DiscoverTagsBlockReason(device) is not null)
        {
            return;
        }

        // A refused save aborts before any shared state changes, so a scan never runs against
        // unsaved edits and a previous scan's results stay shown.
        if (!await State.FlushPendingDeviceSaveAsync(device))
        {
            Report(L["DeviceScan_NotSaved", device.Name], true);
            return;
        }

        // Each run owns its own token source; the finally block clears the shared fields only
        // while this source is still the current one, so a newer run's state survives an older run
        // ending.
        var cancellation = new CancellationTokenSource();
        // The generation rises with every start, so a run that awaited past a newer start sees a
        // different number and reports nothing.
        var generation = ++_discoveryGeneration;
        var driverKind = driver.Kind;
        _discoveryCts = cancellation;
        _isDiscovering = true;
        _discoveryCancellationRequested = false;
        _awaitingDiscoveryDriverCleanup = false;
        _discoveryProgressText = L["Discovery_Starting"];
        _discoveryRefusedChannels = null;
        _discoveryCut = null;
        _discoveredDevices.Clear();
        _hasDiscovered = false;
        _discoveredForKind = driverKind;
        _discoveredForLineId = State.FindLineOf(device)?.Id ?? State.FindBrokerOf(device)?.Id;
        _deviceScan = null;
        _deviceScanDeviceId = device.Id;

        var facts = new DiscoveryScanFacts(
            new Progress<DiscoveryProgress>(progress => AddDiscoveryProgress(progress)));
        try
        {
            Report(L["DeviceScan_Running", device.Name], false);
            var request = ConnectorWorkspace.DeviceTagScanRequest(device);
            Device? target = null;
            await foreach (var discovered in State.DiscoverAsync(request, facts, cancellation.Token))
            {
                // The scan aims at one device: the first device that came out of it is
                // the target, whatever else the run surfaces.
                target ??= discovered;
            }
            cancellation.Token.ThrowIfCancellationRequested();
            // The token check alone misses a run that a later scan replaced after this one
            // finished; the generation and kind checks keep such a stale run from touching the
            // shown results.
            if (!IsCurrentDiscovery(generation, cancellation, driverKind))
            {
                return;
            }
            // Facts first: the notes they carry must be settled before any report below.
            AdoptDiscoveryFacts(facts);
            var extraNotes = ClosingNotes(_discoveryCut, _discoveryRefusedChannels, L);
            var item = target is null ? null : DiscoveredDeviceItem.OfDeviceScan(target, device);
            // A target with no tags leaves the device scan empty rather than showing an item with
            // nothing in it.
            _deviceScan = item is { Tags.Count: > 0 } ? item : null;
            if (item is not null && item.OfferedCount > 0)
            {
                var deviceNote = await MissingPrerequisiteScanNoteAsync(
                    driverKind, driver.Name, cancellation.Token);
                if (deviceNote is not null)
                {
                    // The await above can let a newer run begin, so currency is checked again
                    // before reporting.
                    if (IsCurrentDiscovery(generation, cancellation, driverKind))
                    {
                        Report(deviceNote + extraNotes, false);
                    }
                    return;
                }
            }
            Report(DeviceScanClosing(device.Name, item, L) + extraNotes, false);
        }
        catch (Exception) when (cancellation.IsCancellationRequested)
        {
            // A canceled run still adopts the facts gathered so far, so partial notes and progress
            // stay visible.
            if (IsCurrentDiscoveryRun(generation, cancellation))
            {
                AdoptDiscoveryFacts(facts);
                _discoveryProgressText = L["Discovery_CanceledStatus"];
                Report(L["DeviceScan_Canceled", device.Name], false);
            }
        }
        catch (Exception e)
        {
            if (IsCurrentDiscoveryRun(generation, cancellation))
            {
                // The note lookup runs without the run's token, which has already failed or been
                // dropped; the run is checked again after the await because a newer scan may have
                // started meanwhile.
                var deviceNote = await MissingPrerequisiteScanNoteAsync(
                    driverKind, driver.Name, CancellationToken.None);
                if (IsCurrentDiscoveryRun(generation, cancellation))
                {
                    Report(deviceNote
                        ?? L["Discovery_Failed", ConnectorRefusalText.Of(e, LayerText)].Value,
                        deviceNote is null);
                }
            }
        }
        finally
        {
            if (OwnsDiscovery(cancellation))
            {
                // A run that ended normally resets the marker too: the canceled-until-end
                // flag guards the one run only, never every run after a cancel.
                _discoveryCts = null;
                _isDiscovering = false;
                _discoveryCancellationRequested = false;
                _awaitingDiscoveryDriverCleanup = false;
            }
            // The source is disposed whether or not this run still owns the shared fields; a newer
            // run holds its own source.
            cancellation.Dispose();
        }

        // The scan's progress line, shown only while this run is still the current one.
        void AddDiscoveryProgress(DiscoveryProgress progress)
        {
            if (_componentDisposed || !IsCurrentDiscovery(generation, cancellation, driverKind)) return;
            _discoveryProgressText = FormatDiscoveryProgress(progress);
            _ = InvokeAsync(StateHasChanged);
        }
    }

#endregion

#region Actions

    /// <summary>
    /// Restarts the OPC UA server. A failed restart reports its own refusal.
    /// </summary>
    private async Task RestartOpcUaAsync()
    {
        if (ConfigureRefused() || _opcUaBusy)
        {
            return;
        }

        await RunOpcUaCommandAsync(
            OpcUaText["Server_Restarting"],
            OpcUaWorkspace.RestartAsync,
            () => ReportOpcUaStart(OpcUaText["Server_Restarted"]));
    }

    /// <summary>
    /// The frame of the audited station mutations of the OPC UA server: set busy, run
    /// the command as a station mutation, map refusals onto the standard report, clear
    /// busy. The caller's guards (configure refused, busy) run before it.
    /// </summary>
    /// <param name="busyMessage">The report that stays until the command ends (the verb).</param>
    /// <param name="command">The audited station mutation.</param>
    /// <param name="onSuccess">What a success additionally reports, if anything.</param>
    /// <returns>Whether the command worked through.</returns>
    internal async Task<bool> RunOpcUaCommandAsync(string busyMessage,
        Func<Task> command, Action? onSuccess = null)
    {
        // Busy is raised before the first await so a second click, which checks busy in the
        // caller, is turned away while the command runs.
        _opcUaBusy = true;
        Report(busyMessage, false);
        // Rendering is forced here so the busy report shows before the possibly long restart
        // begins.
        await InvokeAsync(StateHasChanged);
        bool ok;
        try
        {
            // No token is passed: once started, a restart is not canceled from this page.
            await StationMutations.RunStationMutationAsync(async () => await command(), CancellationToken.None);
            onSuccess?.Invoke();
            ok = true;
        }
        catch (Exception e) when (e is EngineeringLockedException or StationReadOnlyException)
        {
            // Lock and read-only refusals have their own wording; the exception message is the
            // fallback when none is found.
            Report(StationLockRefusalText.Of(e, Vocabulary) ?? e.Message, true);
            ok = false;
        }
        catch (Exception e)
        {
            Report(OpcUaText["Server_Error", ConnectorRefusalText.Of(e, LayerText)], true);
            ok = false;
        }
        finally
        {
            // Busy is cleared in finally so a throwing command never leaves the OPC UA actions
            // locked.
            _opcUaBusy = false;
            await InvokeAsync(StateHasChanged);
        }

        return ok;
    }

#endregion

}
