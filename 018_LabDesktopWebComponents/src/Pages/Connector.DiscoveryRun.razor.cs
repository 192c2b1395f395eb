using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Web.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Connector : ObservingComponent
{
    /// <summary>
    /// Starts one device search for the selected driver, or re-checks the saved device given in
    /// paired; found rows stream into the list as they arrive, and the run ends with one report.
    /// </summary>
    private async Task DiscoverCoreAsync(DeviceNode? paired)
    {
        // A new search does not start while one is already running.
        if (ConfigureRefused()) return;
        if (_isPairingMatter)
        {
            Report(L["Discovery_WaitPairingBeforeStart"], false);
            return;
        }
        var driver = _selectedDriver;
        if (driver is null || !driver.ShowDiscover || _isDiscovering) return;
        // A Modbus scan reads only the selected port's saved settings, not its unsaved edits: pending edits
        // are saved first, so the search uses what the rail shows.
        if (driver.IsModbusRtu && _selectedLine is { } pendingLine && !await State.FlushPendingSerialLineSaveAsync(pendingLine).ConfigureAwait(true))
        {
            Report(L["Discovery_LineNotSaved"], true);
            return;
        }
        if (driver.IsMqtt && _selectedBroker is { } pendingBroker && !await State.FlushPendingMqttBrokerSaveAsync(pendingBroker).ConfigureAwait(true))
        {
            Report(L["Discovery_BrokerNotSaved"], true);
            return;
        }
        // An SNMP scan reaches only a saved target: the target typed in the address box is saved
        // as a device first, so discovery uses that saved identity.
        if (driver.Kind == DriverKind.Snmp && paired is null && !await FlushSnmpScanDeviceAsync().ConfigureAwait(true))
        {
            Report(L["Discovery_SnmpDeviceNotSaved"], true);
            return;
        }
        if (driver.Kind == DriverKind.Siemens && paired is null && !await FlushSiemensScanDeviceAsync().ConfigureAwait(true))
        {
            Report(L["Discovery_SiemensDeviceNotSaved"], true);
            return;
        }
        if (driver.Kind == DriverKind.File && paired is null && !await FlushFileScanDeviceAsync().ConfigureAwait(true))
        {
            Report(L["Discovery_FileDeviceNotSaved"], true);
            return;
        }
        if (driver.Kind == DriverKind.Database && paired is null && !await FlushDatabaseScanDeviceAsync().ConfigureAwait(true))
        {
            Report(L["Discovery_DatabaseDeviceNotSaved"], true);
            return;
        }
        DeviceDiscoveryRequest request;
        if (paired is not null)
            request = PairedDeviceScan(paired);
        else if (!TryBuildDiscoveryRequest(driver, out request, out var scopeError))
        {
            _scanScopeNote.Gesture();
            Report(scopeError ?? L["Discovery_ScopeInvalid"].Value, true);
            return;
        }

        var cancellation = new CancellationTokenSource();
        // Each run takes a new generation; progress, rows and reports from an older run fail the
        // IsCurrentDiscovery checks and are dropped.
        var generation = ++_discoveryGeneration;
        // The kind is captured now so a driver switch mid-run does not change which run counts as
        // current or which empty-scan note is shown.
        var discoveryDriverKind = driver.Kind;
        var lineId = _selectedLine?.Id ?? _selectedBroker?.Id;
        _discoveryCts = cancellation;
        _isDiscovering = true;
        _discoveryCancellationRequested = false;
        _awaitingDiscoveryDriverCleanup = false;
        _discoveryProgressText = L["Discovery_Starting"];
        _discoveryRefusedChannels = null;
        _discoveryCut = null;
        _discoveredDevices.Clear();
        _hasDiscovered = false;
        _discoveredForKind = discoveryDriverKind;
        _discoveredForLineId = lineId;
        _deviceScan = null;
        _deviceScanDeviceId = null;
        DiscoveryScanFacts? facts = null;
        var progress = new Progress<DiscoveryProgress>(p =>
        {
            // Facts record every progress item before passing it on, even after this run stops
            // being current; only the visible text is gated.
            if (IsCurrentDiscovery(generation, cancellation, discoveryDriverKind))
            {
                _discoveryProgressText = _discoveredDevices.Count > 0
                    ? L["Discovery_ProgressWithCount", _discoveredDevices.Count, FormatDiscoveryProgress(p)]
                    : FormatDiscoveryProgress(p);
                _ = InvokeAsync(StateHasChanged);
            }
        });
        // Facts wraps the progress sink, so every report is recorded before the lambda above
        // sees it.
        facts = new DiscoveryScanFacts(progress);

        try
        {
            Report(L["Discovery_Running", driver.Name], false);
            var discoveryFound = 0;
            // "Already imported" comes from what is saved now rather than from a second connection
            // to the device.
            await foreach (var device in State.DiscoverAsync(request, facts, cancellation.Token))
            {
                // The cancel check comes before the row is added, so a device that arrives after
                // cancellation is never listed.
                cancellation.Token.ThrowIfCancellationRequested();
                // A newer run owns the list now; adding this row would mix results from two
                // searches.
                if (!IsCurrentDiscovery(generation, cancellation, discoveryDriverKind)) break;
                var existing = State.FindExistingDiscoveryDevice(driver, device, _selectedLine, _selectedBroker);
                _discoveredDevices.Add(new DiscoveredDeviceItem(device, existing));
                _hasDiscovered = true;
                discoveryFound++;
                await InvokeAsync(StateHasChanged).ConfigureAwait(true);
            }

            cancellation.Token.ThrowIfCancellationRequested();
            // Returning here leaves the report and facts to the newer run.
            if (!IsCurrentDiscovery(generation, cancellation, discoveryDriverKind)) return;

            AdoptDiscoveryFacts(facts);
            var closingNotes = ClosingNotes(_discoveryCut, _discoveryRefusedChannels, L);
            var anyTags = _discoveredDevices.Any(d => d.Tags.Count > 0);

            // A saved device's check reports here when it found something; otherwise execution
            // continues to the empty-scan notes, which explain why nothing came back.
            if (paired is not null && discoveryFound > 0)
            {
                Report(PairedScanClosing(paired.Name, anyTags, L) + closingNotes, false);
                return;
            }

            // An empty list says why: a missing prerequisite finishes as a scan with no rows,
            // so it says what to install.
            if (discoveryFound == 0 &&
                await MissingPrerequisiteScanNoteAsync(discoveryDriverKind, driver.Name, cancellation.Token).ConfigureAwait(true) is { } missingWork)
            {
                // The prerequisite check awaits, so the run may have been replaced meanwhile; its
                // note is shown only if this run is still current.
                if (IsCurrentDiscovery(generation, cancellation, discoveryDriverKind))
                    Report(missingWork + closingNotes, false);
                return;
            }

            // Found counts the rows themselves, so "Found 0" can never sit over the rows below;
            // with nothing found, the note says why an empty list is what it is.
            Report(discoveryFound == 0
                    ? EmptyScanExplanation(discoveryDriverKind, driver.Name, L) + closingNotes
                    : anyTags
                        ? L[discoveryFound == 1 ? "Discovery_FoundOne" : "Discovery_FoundMany", discoveryFound, driver.Name, closingNotes].Value
                        : L[discoveryFound == 1 ? "Discovery_FoundOneNoTags" : "Discovery_FoundManyNoTags", discoveryFound, driver.Name, closingNotes].Value,
                false);
        }
        catch (Exception) when (cancellation.IsCancellationRequested)
        {
            // This check uses the generation and token only, not the driver kind, so a cancel
            // still reports after the selected driver changes.
            if (IsCurrentDiscoveryRun(generation, cancellation))
            {
                _hasDiscovered = _discoveredDevices.Count > 0;
                AdoptDiscoveryFacts(facts);
                _discoveryProgressText = L["Discovery_CanceledStatus"];
                Report(_discoveredDevices.Count == 0
                    ? L["Discovery_Canceled", driver.Name]
                    : L[_discoveredDevices.Count == 1 ? "Discovery_CanceledWithResultsOne" : "Discovery_CanceledWithResultsMany", driver.Name, _discoveredDevices.Count], false);
            }
        }
        catch (Exception ex)
        {
            if (IsCurrentDiscoveryRun(generation, cancellation))
            {
                _hasDiscovered = _discoveredDevices.Count > 0;
                // CancellationToken.None is used because a failure does not cancel this run's
                // token, and the lookup must finish to decide which message shows.
                var missingWork = await MissingPrerequisiteScanNoteAsync(discoveryDriverKind, driver.Name, CancellationToken.None).ConfigureAwait(true);
                if (IsCurrentDiscoveryRun(generation, cancellation))
                    Report(missingWork ?? L["Discovery_Failed", ConnectorRefusalText.Of(ex, LayerText)].Value, missingWork is null);
            }
        }
        finally
        {
            // Only the run that still owns _discoveryCts clears the shared flags; otherwise a
            // finishing old run would mark a newer search as stopped.
            if (OwnsDiscovery(cancellation))
            {
                _discoveryCts = null;
                _isDiscovering = false;
                _discoveryCancellationRequested = false;
                _awaitingDiscoveryDriverCleanup = false;
            }
            // The source is always disposed here, even when a newer run owns the shared fields,
            // because no other code keeps this instance.
            cancellation.Dispose();
        }
    }
}
