/*
 * Two small helper types. DeviceEntry pairs a hosted device with the publishers that currently
 * hold its model. CompositeScope bundles several disposable log scopes so that they are released
 * as one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Opc.Ua;
using Opc.Ua.Edge.Translator.Models;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Serilog;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;

namespace Lab.Desktop.Application.EdgeRuntime.Runtime;

public sealed partial class ConnectorRuntime
{
    /// <summary>
    /// A device the runtime hosts, and the publishers that currently hold its model.
    /// </summary>
    private sealed class DeviceEntry
    {
        public DeviceEntry(ConnectorDevice device)
        {
            Device = device;
            // The list is not thread-safe. In this class it is read and changed while the device's
            // lifecycle gate is held.
            PublishedTo = [];
        }

        public ConnectorDevice Device { get; }

        /// <summary>The attached publishers holding this device's model right now.</summary>
        public List<IConnectorPublisher> PublishedTo { get; }
    }

    private sealed class CompositeScope : IDisposable
    {
        private IDisposable[] _scopes;

        public CompositeScope(params IDisposable[] scopes)
        {
            _scopes = scopes;
        }

        public void Dispose()
        {
            // Scopes are disposed in reverse order of creation, so LogContext properties, which
            // stack, are popped innermost first.
            for (var index = _scopes.Length - 1; index >= 0; index--)
            {
                _scopes[index].Dispose();
            }
        }
    }
}
