using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace App.Mqtt;

/// <summary>Resolves and validates an in-memory tag before a device driver performs a physical write.</summary>
internal static class DeviceTagLocator
{
	/// <summary>Finds the device and tag that a stable write request identifies.</summary>
	public static async Task<(Device Device, Tag Tag)?> FindDeviceTagAsync(
		ICommunicationService communication,
		IServiceScopeFactory scopes,
		Guid tagId,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(communication);
		ArgumentNullException.ThrowIfNull(scopes);

		// Use the active driver's in-memory projection if it is published. Otherwise load one explicit snapshot
		// without partially mutating the connector before a confirmed write.
		var loaded = Resolve(communication.Connector.Devices, tagId);
		// A tag found in the connector's published devices wins; stored configuration is read only
		// when none matches.
		if (loaded is not null)
			return loaded;

		// The scope is disposed after loading, so the repository lives only for this one snapshot
		// read.
		await using var scope = scopes.CreateAsyncScope();
		var devices = await Device.LoadAllAsync(scope.ServiceProvider.GetRequiredService<IConfigRepository>(), cancellationToken).ConfigureAwait(false);
		// Returns null when no stored device has a tag with this id.
		return Resolve(devices, tagId);
	}

	/// <summary>Determines whether a decoded value can be written to the identified tag.</summary>
	public static bool CanWriteTag(Device device, Tag tag)
	{
		ArgumentNullException.ThrowIfNull(device);
		ArgumentNullException.ThrowIfNull(tag);
		// Both rules must hold: a read-only tag refuses writes even on a driver that supports
		// them, and any other access type still needs driver support.
		return tag.AccessType != TagAccessType.ReadOnly && device.DriverInfo.SupportsTagWrites;
	}

	private static (Device Device, Tag Tag)? Resolve(IEnumerable<Device> devices, Guid tagId)
	{
		foreach (var device in devices) {
			// The first device holding the id wins, in the order the sequence yields devices.
			var tag = device.Tags.FirstOrDefault(candidate => candidate.Id == tagId);
			if (tag is not null)
				return (device, tag);
		}
		return null;
	}
}
