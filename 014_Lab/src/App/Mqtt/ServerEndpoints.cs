using System;
using System.Net;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace App.Mqtt
{
	/// <summary>
	/// The addresses and host name of an OPC UA host's single physical port.
	/// </summary>
	internal sealed record ServerEndpoints
	{
		/// <summary>
		/// Path appended to every endpoint address.
		/// </summary>
		internal const string UaPath = "/UA/FentatiaLab";

		/// <summary>Host used for the local endpoint and in place of a host name that is not usable.</summary>
		internal const string LoopbackHost = "localhost";

		public ServerEndpoints(string HostName, string LocalEndpoint, string NetworkEndpoint, string PrimaryBaseAddress, string AlternateBaseAddress)
		{

			this.HostName = HostName;
			this.LocalEndpoint = LocalEndpoint;
			this.NetworkEndpoint = NetworkEndpoint;
			this.PrimaryBaseAddress = PrimaryBaseAddress;
			this.AlternateBaseAddress = AlternateBaseAddress;


		}

		public string HostName { get; init; }

		public string LocalEndpoint { get; init; }

		public string NetworkEndpoint { get; init; }

		public string PrimaryBaseAddress { get; init; }

		public string AlternateBaseAddress { get; init; }

		/// <summary>
		/// The host name that was not usable as a host.
		/// <c>null</c> when <see cref="HostName"/> is usable as the advertised host.
		/// </summary>
		internal string UnusableHostName { get; init; }

		/// <summary>
		/// Only DNS names and IPv4 addresses count; an IPv6 literal or a blank name is treated as
		/// unusable.
		/// </summary>
		internal static bool IsValidHostName(string host) =>
			!string.IsNullOrWhiteSpace(host) && Uri.CheckHostName(host.Trim()) is UriHostNameType.Dns or UriHostNameType.IPv4;

		/// <summary>
		/// Builds the addresses the one physical port gets. They all carry the given port.
		/// A name that is not a valid DNS name or IPv4 address leaves <see cref="HostName"/>
		/// as <see cref="LoopbackHost" /> and is reported through <see cref="UnusableHostName"/>.
		/// </summary>
		public static ServerEndpoints Resolve(int port, string hostName = null)
		{
			// Port 0 is refused too, so every endpoint carries a fixed port from 1 to 65535.
			if (port <= 0 || port > 65535)
			{
				throw new ConnectorInputRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.PortNotInRange, 1, 65535));
			}

			// A null or blank name falls back to the machine's own host name, which still goes
			// through the check below.
			var name = string.IsNullOrWhiteSpace(hostName) ? Dns.GetHostName() : hostName.Trim();
			string unusable = null;
			if (!IsValidHostName(name))
			{
				// Kept for reporting; with loopback in its place the network endpoint equals the
				// local one.
				unusable = name;
				name = LoopbackHost;
			}
			var local = BuildEndpoint(LoopbackHost, port);
			var network = BuildEndpoint(name, port);
			// The network address is the primary base and the loopback address the alternate.
			return new ServerEndpoints(name, local, network, network, local) { UnusableHostName = unusable };
		}

		private static string BuildEndpoint(string host, int port) => $"opc.tcp://{host}:{port}" + UaPath;

		public void Deconstruct(out string HostName, out string LocalEndpoint, out string NetworkEndpoint, out string PrimaryBaseAddress, out string AlternateBaseAddress)
		{
			HostName = this.HostName;
			LocalEndpoint = this.LocalEndpoint;
			NetworkEndpoint = this.NetworkEndpoint;
			PrimaryBaseAddress = this.PrimaryBaseAddress;
			AlternateBaseAddress = this.AlternateBaseAddress;
		}
	}
}
