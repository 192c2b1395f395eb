using System;
using System.Threading;
using App.Validation;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

public sealed partial class ConnectorRuntime
{
    // Test hooks: a fault thrown in place of a tag read, and an action run before each polling pass.
    internal Func<string, string, Exception?>? TagReadFaultInjection;
    internal Action<string>? PollingBeatFaultInjection;

    /// <summary>Raised on the polling loop's own thread after a pass that read at least one tag.</summary>
    public event EventHandler? AssetPollBeatCompleted;

    /// <summary>
    /// A device's connection settings plus an optional driver configuration lease. Other code
    /// compares instances by reference to tell which one is current.
    /// </summary>
    private sealed class AssetConnectionSpecification : IDisposable
    {
        private IDisposable? _configurationLease;

        public AssetConnectionSpecification(
            ThingDescription description,
            AssetCredentials? credentials,
            string component,
            IDisposable? configurationLease)
        {
            Description = description;
            Credentials = credentials;
            Component = component;
            _configurationLease = configurationLease;
        }

        public ThingDescription Description { get; }

        public AssetCredentials? Credentials { get; }

        public string Component { get; }

        public void Dispose()
        {
            // The exchange makes Dispose release the lease at most once, even across concurrent or
            // repeated calls.
            Interlocked.Exchange(ref _configurationLease, null)?.Dispose();
        }
    }

    /// <summary>
    /// The log enrichers pushed around one tag's reads, and the account collecting what the driver
    /// logged.
    /// </summary>
    private sealed record ReadScope(
        ILogEventEnricher[] Marks,
        DiagnosticDetailEnricher Account);
}
