using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions
{
    /// <summary>Whether the station carries a protocol driver for a kind of device.</summary>
    public interface IDriverAvailabilityService
    {
        bool IsAvailable(DriverKind kind);
    }

    /// <summary>What a device reported about itself behind the connection the station made.</summary>
    public interface IDeviceIdentityService
    {
        /// <summary>The identity the device of <paramref name="assetName"/> reported; null for kinds without identity or before it reported one.</summary>
        DeviceIdentity? IdentityOf(DriverKind kind, string assetName);
    }
}

namespace Lab.Desktop.Application.Services.Communication
{
    using Lab.Desktop.Domain.Components.Communication.Abstractions;

    /// <summary>
    /// A driver is available when the connector worker finds one for the kind's scheme: loaded from
    /// the drivers folder by the running host, or built into the program.
    /// </summary>
    internal sealed class DriverAvailabilityService(ConnectorWorker worker) : IDriverAvailabilityService
    {
        private readonly ConnectorWorker _worker = worker ?? throw new ArgumentNullException(nameof(worker));

        public bool IsAvailable(DriverKind kind) => _worker.FindProtocolDriver(Driver.For(kind).Scheme) is not null;
    }

    /// <summary>The device identity as the kind's protocol driver reports it, when the driver can say.</summary>
    internal sealed class DeviceIdentityService(ConnectorWorker worker) : IDeviceIdentityService
    {
        private readonly ConnectorWorker _worker = worker ?? throw new ArgumentNullException(nameof(worker));

        public DeviceIdentity? IdentityOf(DriverKind kind, string assetName) =>
            string.IsNullOrWhiteSpace(assetName)
                ? null
                : (_worker.FindProtocolDriver(Driver.For(kind).Scheme)?.Driver as IDeviceIdentityProvider)?.IdentityOf(assetName);
    }
}
