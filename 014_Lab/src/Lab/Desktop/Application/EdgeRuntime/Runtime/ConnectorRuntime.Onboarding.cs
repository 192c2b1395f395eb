/*
 * Brings devices into the runtime from Thing Descriptions and takes them out again.
 * ImportThingDescriptionAsync checks the names and then, under the device's lifecycle gate, calls
 * OnboardDevice. That registers the connection specification, which starts the connect loop;
 * builds one tag per property form; registers sample cells and commands; publishes the device to
 * every attached publisher; and starts the long-running polling loop. A failure after onboarding
 * has begun is undone by RemoveAsset. RemoveAsset stops the device's delivery queue and then,
 * under the gate, withdraws the model, drops the specification, cancels the connect loop,
 * disconnects the asset and any retained candidates, releases the configuration lease, and forgets
 * tags, samples and commands.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Validation;
using Opc.Ua;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Serilog;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

public sealed partial class ConnectorRuntime
{
    /// <summary>
    /// Returns null when the driver offers no configuration leases. Otherwise the caller owns the
    /// lease it gets back.
    /// </summary>
    public IDisposable? AcquireAssetConfigurationLease(string jsonLd)
    {
        var thingDescription = ParseThingDescription(jsonLd);
        if (!IsSafeAssetName(thingDescription.Name))
        {
            throw new ServiceResultException(StatusCodes.BadInvalidArgument, "Invalid Thing Description asset name.");
        }

        if (!_drivers.TryGetByUri(thingDescription.Base, out var driver))
        {
            throw new InvalidOperationException("No driver installed for base URI: " + thingDescription.Base);
        }

        return (driver as IAssetConfigurationLeaseProvider)?.AcquireConfigurationLease(thingDescription);
    }

    public Task ImportThingDescriptionAsync(
        string assetName,
        string jsonLd,
        AssetCredentials? credentials = null)
    {
        // The requested name and the name inside the Thing Description must both be valid and
        // equal under ordinal comparison, because that name keys every table of the runtime.
        if (!IsSafeAssetName(assetName))
        {
            throw new ServiceResultException(StatusCodes.BadInvalidArgument, "Invalid asset name.");
        }

        var thingDescription = ParseThingDescription(jsonLd);
        if (!IsSafeAssetName(thingDescription.Name))
        {
            OnboardingLog(thingDescription, assetName).Warning(
                "Rejecting device onboarding: invalid Thing Description name [{Name}]", thingDescription.Name);
            throw new ServiceResultException(StatusCodes.BadInvalidArgument, "Invalid Thing Description name.");
        }

        if (!string.Equals(assetName, thingDescription.Name, StringComparison.Ordinal))
        {
            throw new ServiceResultException(
                StatusCodes.BadInvalidArgument,
                $"Asset name '{assetName}' does not match Thing Description name '{thingDescription.Name}'.");
        }

        var onboardingStarted = false;
        try
        {
            // The duplicate check and the onboarding share one gate, so two imports of the same
            // name cannot both pass the check.
            lock (AssetLifecycleGate(assetName))
            {
                // A duplicate throws before onboardingStarted is set, so the catch below does not
                // remove the device that already exists.
                if (_devices.ContainsKey(assetName))
                {
                    throw new ServiceResultException(StatusCodes.BadBrowseNameDuplicated, "Asset already exists: " + assetName);
                }

                onboardingStarted = true;
                OnboardDevice(thingDescription, credentials);
            }
        }
        catch when (onboardingStarted)
        {
            // Any partial state left by a failed onboarding is undone before the exception
            // propagates; the gate is released first so RemoveAsset can stop delivery.
            RemoveAsset(assetName);
            throw;
        }

        // The work is synchronous, and the returned task is already complete.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Onboards one device: builds its tags from its Thing Description, registers
    /// them with every attached server, and starts its polling loop.
    /// </summary>
    private void OnboardDevice(ThingDescription thingDescription, AssetCredentials? credentials)
    {
        // This throws after onboardingStarted is set, so the caller's catch runs RemoveAsset.
        if (!_drivers.TryGetByUri(thingDescription.Base, out var driver))
        {
            throw new Exception("No driver installed for base URI: " + thingDescription.Base);
        }

        var unitId = driver.ParseUnitId(thingDescription);
        // Registering the specification also starts the connect loop, before any tag exists. The
        // polling loop started below copes with an asset that arrives earlier or later.
        var specification = ConfigureAssetConnection(thingDescription, credentials, driver);
        var points = new List<ConnectorDevicePoint>();

        if (thingDescription.Properties is { Count: > 0 })
        {
            // Each form of each property becomes its own point, and a property without forms adds
            // none.
            foreach (var property in thingDescription.Properties)
            {
                if (property.Value.Forms is { Length: > 0 })
                {
                    foreach (var form in property.Value.Forms)
                    {
                        points.Add(new ConnectorDevicePoint(property.Key, CreateTag(
                            thingDescription, driver, property, form, unitId)));
                    }
                }
            }
        }

        RegisterTags(thingDescription.Name, points);
        RegisterCommands(thingDescription);
        var deviceEntry = new DeviceEntry(new ConnectorDevice(thingDescription.Name, thingDescription, driver, points));
        _devices[thingDescription.Name] = deviceEntry;

        // Publishers come from the current snapshot; one attached later is brought up to date by
        // AttachPublisher. An exception from PublishDevice is not caught here, so it fails the
        // onboarding and the import undoes it.
        foreach (var publisher in Volatile.Read(ref _publishers))
        {
            deviceEntry.PublishedTo.Add(publisher);
            publisher.PublishDevice(deviceEntry.Device);
        }

        // A fault of the polling loop is logged instead of vanishing with the task.
        _ = Task.Factory.StartNew(
                ReadAssetTags,
                specification,
                TaskCreationOptions.LongRunning)
            .ContinueWith(
                task => OnPollingLoopFaulted(thingDescription.Name, task.Exception),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);

        OnboardingLog(thingDescription, thingDescription.Name).Information("Device onboarding completed");
    }

    /// <summary>
    /// The tag name is "&lt;asset&gt;:&lt;OpcUaNodeId&gt;" when the property names a node id, and
    /// "&lt;asset&gt;:&lt;property key&gt;" otherwise. For example, asset "press1" with property
    /// "temperature" and no node id gives "press1:temperature". Asset names cannot contain ':', so
    /// splitting at the first colon recovers the asset.
    /// </summary>
    private static AssetTag CreateTag(
        ThingDescription thingDescription,
        IProtocolDriver driver,
        KeyValuePair<string, Property> property,
        object form,
        byte unitId)
    {
        var tagName = string.IsNullOrEmpty(property.Value.OpcUaNodeId)
            ? thingDescription.Name + ":" + property.Key
            : thingDescription.Name + ":" + property.Value.OpcUaNodeId;
        var tag = driver.CreateTag(
            thingDescription,
            form,
            thingDescription.Name,
            unitId,
            tagName,
            string.Empty,
            string.Empty);
        // A driver that renamed the point would leave its sampler, write path and
        // server node keyed by different identities; the device is rejected instead.
        if (!string.Equals(tag.Name, tagName, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Protocol driver '{driver.GetType().Name}' returned tag identity '{tag.Name}', " +
                $"but the host requires canonical identity '{tagName}'.");
        }

        // Observable decides whether the polling loop reads the tag at all.
        tag.IsObservable = property.Value.Observable;
        return tag;
    }

    /// <summary>
    /// Fresh cells, which start at BadWaitingForInitialData, are created before the tag list
    /// appears in _tags, so the polling loop never reads a tag that has no cell. A cell already
    /// stored under the same name is replaced.
    /// </summary>
    private void RegisterTags(string assetName, IReadOnlyList<ConnectorDevicePoint> points)
    {
        var tags = new AssetTag[points.Count];
        for (var i = 0; i < points.Count; i++)
        {
            tags[i] = points[i].Tag;
        }

        AddSampleCells(tags);
        _tags[assetName] = tags;
    }

    /// <summary>
    /// Each action becomes a MethodState under a provisional parent object, keyed
    /// "&lt;asset&gt;:&lt;action&gt;" in _commands. Forms are parsed as GenericForm and kept in
    /// Handle, and each input property becomes a scalar Argument that carries only its name. A form
    /// that parses to null throws, which fails the whole onboarding.
    /// </summary>
    private void RegisterCommands(ThingDescription thingDescription)
    {
        if (thingDescription.Actions is not { Count: > 0 })
        {
            return;
        }

        var provisionalObject = new BaseObjectState(null)
        {
            NodeId = new NodeId(thingDescription.Name, 0),
            BrowseName = new QualifiedName(thingDescription.Name),
            DisplayName = new LocalizedText(thingDescription.Name),
        };

        foreach (var action in thingDescription.Actions)
        {
            var command = new MethodState(provisionalObject)
            {
                SymbolicName = action.Key,
                NodeId = new NodeId(action.Key, 0),
                BrowseName = new QualifiedName(action.Key),
                DisplayName = new LocalizedText("en", action.Key),
                Executable = true,
                UserExecutable = true
            };

            if (action.Value.Forms is { Length: > 0 })
            {
                var forms = new List<GenericForm>();
                foreach (var form in action.Value.Forms)
                {
                    // A form whose ToString is null is parsed from an empty string.
                    var genericForm = JsonConvert.DeserializeObject<GenericForm>(form.ToString() ?? string.Empty)
                        ?? throw new ArgumentException("Invalid form definition in TD action.");
                    forms.Add(genericForm);
                }

                command.Handle = forms;
            }

            if (action.Value.Input?.Properties is { Count: > 0 } inputs)
            {
                var arguments = new List<Argument>(inputs.Count);
                foreach (var input in inputs.Keys)
                {
                    arguments.Add(new Argument { Name = input, ValueRank = ValueRanks.Scalar });
                }

                command.InputArguments = new PropertyState<Argument[]>(command)
                {
                    BrowseName = "InputArguments",
                    Value = arguments.ToArray()
                };
            }

            _commands[thingDescription.Name + ":" + action.Key] = command;
        }
    }

    /// <summary>
    /// The component label comes from the installed driver's scheme when one matches. Failing that,
    /// it is taken from the text before "://" in the base URI, and the last fallback is "Device
    /// onboarding".
    /// </summary>
    private ILogger OnboardingLog(ThingDescription thingDescription, string assetName)
    {
        var protocol = thingDescription.Base ?? string.Empty;
        string component;
        if (_drivers.TryGetByUri(protocol, out var driver))
        {
            component = ProtocolNames.DisplayName(driver.Scheme);
        }
        else
        {
            var separator = protocol.IndexOf("://", StringComparison.Ordinal);
            component = separator > 0
                ? ProtocolNames.DisplayName(protocol[..separator])
                : "Device onboarding";
        }

        return AppLog.For(LogSource.Connector, component)
            .ForContext("AssetName", assetName)
            .ForContext("Operation", "Import Thing Description");
    }

    private static ThingDescription ParseThingDescription(string contents)
    {
        // A leading or trailing UTF-8 byte-order mark is ignored.
        var jsonLd = contents.Trim('\uFEFF');
        return JsonConvert.DeserializeObject<ThingDescription>(jsonLd)
            ?? throw new ArgumentException("Contents could not be parsed as a Thing Description.", nameof(contents));
    }

    /// <summary>
    /// Removes an asset, disconnecting it and withdrawing its model from every
    /// attached publisher. Returns whether anything was removed and every
    /// connection was released.
    /// </summary>
    public bool RemoveAsset(string assetName)
    {
        if (string.IsNullOrEmpty(assetName) || !IsSafeAssetName(assetName))
        {
            return false;
        }

        // The queue is stopped before the gate is taken. Stop waits for the delivery worker, whose
        // write path takes this same gate, so waiting while holding it could block forever.
        StopDeliveryQueue(assetName);
        lock (AssetLifecycleGate(assetName))
        {
            return RemoveAssetCore(assetName);
        }
    }

    /// <summary>
    /// Runs under the device's gate. Each step adds to removedAnything, and any failed disconnect
    /// clears released. Removing an unknown name returns false, as does removal where some
    /// connection could not be closed.
    /// </summary>
    private bool RemoveAssetCore(string assetName)
    {
        var removedAnything = false;
        var released = true;

        // The model is withdrawn first, so servers stop showing the device before its session
        // closes.
        var removedEntry = _devices.TryRemove(assetName, out var entry);
        removedAnything |= removedEntry;
        if (entry is not null)
        {
            WithdrawFromPublishers(entry);
        }

        removedAnything |=
            _assetConnectionSpecifications.TryRemove(assetName, out var specification);
        // Forgetting the failure runs lets a later reimport start its counts afresh.
        _repeatedFailures.ForgetDevice(assetName);

        // The specification is already gone, so a cancelled attempt still in flight fails its
        // currency check and installs nothing.
        removedAnything |= _connectionLoops.TryRemove(assetName, out var cts);
        _assets.TryGetValue(assetName, out var asset);
        removedAnything |= asset is not null;
        removedAnything |= HasRetainedCandidate(assetName);

        if (cts is not null)
        {
            CancelConnectionLoop(cts);
        }

        if (asset is not null)
        {
            var component = specification?.Component ?? asset.GetType().Name;
            using (LogContext.PushProperty(
                "Area",
                LogSource.Connector.ToString()))
            using (LogContext.PushProperty("Component", component))
            using (LogContext.PushProperty("Device", assetName))
            using (LogContext.PushProperty("Operation", "Disconnect"))
            {
                try
                {
                    Complete(asset.DisconnectAsync(CancellationToken.None));
                    // When disconnecting throws, the asset stays in _assets and the removal
                    // reports that not everything was released.
                    _assets.TryRemove(new KeyValuePair<string, IAsyncAsset>(assetName, asset));
                }
                catch (Exception exception)
                {
                    released = false;
                    AppLog.For(LogSource.Connector, component)
                        .ForContext("Device", assetName)
                        .ForContext("Operation", "Disconnect")
                        .Warning(
                            "Error while disconnecting asset during removal: {AssetId}. {Error}",
                            assetName,
                            RedactDiagnostic(specification, exception.ToString()));
                }
            }
        }

        released &= RetryRetainedCandidates(assetName, specification, failures: null);

        if (specification is not null)
        {
            using (LogContext.PushProperty(
                "Area",
                LogSource.Connector.ToString()))
            using (LogContext.PushProperty("Component", specification.Component))
            using (LogContext.PushProperty("Device", assetName))
            using (LogContext.PushProperty("Operation", "Release configuration"))
            {
                try
                {
                    // Dispose releases the configuration lease at most once, because
                    // AssetConnectionSpecification exchanges it for null.
                    specification.Dispose();
                }
                catch (Exception exception)
                {
                    AppLog.For(LogSource.Connector, specification.Component)
                        .ForContext("Device", assetName)
                        .ForContext("Operation", "Release configuration")
                        .Warning(
                            "Error while releasing asset configuration policy: {AssetId}. {Error}",
                            assetName,
                            RedactDiagnostic(specification, exception.ToString()));
                }
            }
        }

        removedAnything |= _tags.TryRemove(assetName, out _);
        // The ':' ends the prefix, so removing "press1" leaves the samples and commands of
        // "press10" alone.
        var tagPrefix = assetName + ":";
        ForgetSampleCells(tagPrefix);
        // ToArray takes a copy before entries are removed.
        foreach (var command in _commands.ToArray())
        {
            if (command.Key.StartsWith(tagPrefix, StringComparison.Ordinal))
            {
                _commands.TryRemove(command.Key, out _);
            }
        }

        return removedAnything & released;
    }

    /// <summary>
    /// Withdraws a device's model from every publisher that holds it and is still
    /// attached, then clears its record of publishers.
    /// </summary>
    private void WithdrawFromPublishers(DeviceEntry entry)
    {
        // Detached publishers are skipped. A publisher that throws is logged and the rest
        // continue, and the list is cleared in every case.
        foreach (var publisher in entry.PublishedTo)
        {
            if (!IsAttached(publisher))
            {
                continue;
            }

            try
            {
                publisher.WithdrawDevice(entry.Device.Name);
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.Connector)
                    .ForContext("Device", entry.Device.Name)
                    .Warning(
                        "A server could not withdraw device {Device:l}. {Error}",
                        entry.Device.Name,
                        RedactForDevice(entry.Device.Name, exception.ToString()));
            }
        }

        entry.PublishedTo.Clear();
    }

    /// <summary>
    /// The new specification replaces the old one under the gate. The old one's failure runs are
    /// then forgotten and its lease released outside the gate, and the connect loop is started. The
    /// new lease is acquired before the old one is released, so both are held for a moment.
    /// </summary>
    private AssetConnectionSpecification ConfigureAssetConnection(
        ThingDescription thingDescription,
        AssetCredentials? credentials,
        IProtocolDriver driver)
    {
        var configurationLease = (driver as IAssetConfigurationLeaseProvider)
            ?.AcquireConfigurationLease(thingDescription);
        AssetConnectionSpecification? superseded = null;
        var specification = new AssetConnectionSpecification(
            thingDescription,
            credentials,
            ProtocolNames.DisplayName(driver.Scheme),
            configurationLease);
        lock (AssetLifecycleGate(thingDescription.Name))
        {
            _assetConnectionSpecifications.TryGetValue(thingDescription.Name, out superseded);
            _assetConnectionSpecifications[thingDescription.Name] = specification;
        }

        if (superseded is not null)
        {
            using var configurationArea = LogContext.PushProperty(
                "Area",
                LogSource.Connector.ToString());
            using var supersededComponent = LogContext.PushProperty("Component", superseded.Component);
            using var configurationDevice = LogContext.PushProperty("Device", thingDescription.Name);
            using var configurationOperation = LogContext.PushProperty(
                "Operation",
                "Release configuration");
            try
            {
                _repeatedFailures.ForgetDevice(thingDescription.Name);
                superseded.Dispose();
            }
            catch (Exception exception)
            {
                AppLog.For(LogSource.Connector, superseded.Component)
                    .Warning(
                        "Could not release superseded asset configuration policy: {AssetId}. {Error}",
                        thingDescription.Name,
                        RedactDiagnostic(superseded, exception.ToString()));
            }
        }

        // supersedeExisting cancels the loop that served the previous specification.
        BeginAssetConnection(specification, supersedeExisting: true);
        return specification;
    }

    private void BeginAssetConnection(
        AssetConnectionSpecification specification,
        bool supersedeExisting = false)
    {
        var assetName = specification.Description.Name;
        // The source is linked to shutdown only. Other paths cancel it through _connectionLoops: a
        // removal, a reconnect request or a newer specification.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCts.Token);
        if (supersedeExisting && _connectionLoops.TryRemove(assetName, out var superseded))
        {
            CancelConnectionLoop(superseded);
        }

        // A newer specification won the race before this attempt could register:
        // drop its loop token instead of starting a connect cycle.
        if (!IsCurrentSpecification(assetName, specification) ||
            !_connectionLoops.TryAdd(assetName, cts))
        {
            cts.Dispose();
            return;
        }

        // The loop runs on the thread pool and its task is not observed.
        // ConnectAssetWithRetryAsync owns the source and disposes it when the loop ends.
        _ = Task.Run(() => ConnectAssetWithRetryAsync(specification, cts));
    }
}
