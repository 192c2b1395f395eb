using Lab.Desktop.Domain.Components.Communication.Primitives;
using Matter.Core;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Reads a Matter server's self-description and offers its values, marking
/// those which are both in this driver's value vocabulary and writable on
/// that server.
/// </summary>
internal static class MatterDeviceBrowser
{
	/// <summary>The number of attribute paths requested per Read.</summary>
	internal const int PathsPerRead = 9;

	private const ushort RootEndpoint = 0;
	private const uint DescriptorCluster = 0x1D;
	private const uint DeviceTypeListAttribute = 0x0000;
	private const uint ServerListAttribute = 0x0001;
	private const uint PartsListAttribute = 0x0003;
	private const uint AcceptedCommandListAttribute = 0xFFF9;
	private const uint AttributeListAttribute = 0xFFFB;
	private const uint FeatureMapAttribute = 0xFFFC;
	private const uint FirstGlobalAttribute = 0xFFF8;
	private const uint LastGlobalAttribute = 0xFFFD;

	internal static async Task<MatterDeviceBrowse> BrowseAsync(
		Func<IReadOnlyList<MatterAttributePath>, CancellationToken,
			Task<IReadOnlyList<MatterAttributeReport>>> read,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(read);

		var known = new Dictionary<MatterAttributePath, MatterAttributeReport>();
		await ReadMissingAsync(read, known,
			[new MatterAttributePath(RootEndpoint, DescriptorCluster, PartsListAttribute)],
			cancellationToken).ConfigureAwait(false);

		// Endpoint 0 is the root itself and ids beyond ushort cannot address an endpoint, so both
		// are filtered out; duplicates would read and report the same endpoint twice.
		var endpoints = Unsigned(known, new MatterAttributePath(RootEndpoint, DescriptorCluster, PartsListAttribute))
			.Where(id => id is > 0 and <= ushort.MaxValue)
			.Select(id => (ushort)id)
			.Distinct()
			.ToArray();
		await ReadMissingAsync(read, known, [.. endpoints
			.SelectMany(endpoint =>
				new[]
				{
					new MatterAttributePath(endpoint, DescriptorCluster, DeviceTypeListAttribute),
					new MatterAttributePath(endpoint, DescriptorCluster, ServerListAttribute)
				})], cancellationToken).ConfigureAwait(false);

		var outputs = new List<MatterBrowsedEndpoint>(endpoints.Length);
		foreach (var endpoint in endpoints)
		{
			outputs.Add(new MatterBrowsedEndpoint(endpoint,
				DeviceTypes(known, endpoint),
				Unsigned(known, new MatterAttributePath(endpoint, DescriptorCluster, ServerListAttribute))
					.Where(id => id <= uint.MaxValue)
					.Select(id => (uint)id)
					.Distinct()
					.ToArray()));
		}
		await ReadMissingAsync(read, known, [.. outputs
			.SelectMany(output => output.Clusters.SelectMany(cluster =>
			new[]
			{
				new MatterAttributePath(output.Endpoint, cluster, AttributeListAttribute),
				new MatterAttributePath(output.Endpoint, cluster, AcceptedCommandListAttribute),
				new MatterAttributePath(output.Endpoint, cluster, FeatureMapAttribute)
			}))], cancellationToken).ConfigureAwait(false);

		// Paths are collected across all clusters first so that every value is fetched in a single
		// batched phase of chunked Reads.
		var candidates = new List<(MatterAttributePath Path, MatterValueRow? Row, uint[] Accepted)>();
		foreach (var output in outputs)
		{
			foreach (var cluster in output.Clusters)
			{
				// A missing or non-scalar feature map yields 0, so rows gated on features are then
				// left out; larger values are clamped before the narrowing cast.
				var featureMap = (uint)Math.Min(Unsigned(known,
					new MatterAttributePath(output.Endpoint, cluster, FeatureMapAttribute), single: true)
					.FirstOrDefault(), uint.MaxValue);
				var accepted = Unsigned(known,
					new MatterAttributePath(output.Endpoint, cluster, AcceptedCommandListAttribute))
					.Where(id => id <= uint.MaxValue)
					.Select(id => (uint)id)
					.ToArray();
				foreach (var attribute in Unsigned(known,
						new MatterAttributePath(output.Endpoint, cluster, AttributeListAttribute))
					.Where(id => id <= uint.MaxValue)
					.Select(id => (uint)id)
					.Distinct())
				{
					// Global attributes describe the cluster rather than carry
					// one of this driver's values.
					if (attribute is >= FirstGlobalAttribute and <= LastGlobalAttribute)
						continue;

					var row = MatterValueTable.Find(cluster, attribute);
					// Rows that do not apply under this feature map are dropped, while attributes
					// without any row are still kept and later offered as unknown.
					if (row?.AppliesTo(featureMap) == false)
						continue;
					candidates.Add((new MatterAttributePath(output.Endpoint, cluster, attribute),
						row, accepted));
				}
			}
		}
		await ReadMissingAsync(read, known,
			[.. candidates.Select(candidate => candidate.Path)], cancellationToken).ConfigureAwait(false);

		var values = new List<MatterBrowsedValue>(candidates.Count);
		var skipped = 0;
		foreach (var candidate in candidates)
		{
			// A path absent after its Read, or answered with a status instead of a value, is
			// dropped without counting it as skipped; only list values are counted.
			if (!known.TryGetValue(candidate.Path, out var report) || report.IsStatus)
				continue;
			if (report.Value is List<object>)
			{
				// A list is not this driver's scalar value; count the
				// exclusion instead of offering it.
				++skipped;
				continue;
			}
			values.Add(Offer(candidate.Path, candidate.Row, candidate.Accepted, report.Value));
		}
		return new MatterDeviceBrowse(outputs, values, skipped);
	}

	private static MatterBrowsedValue Offer(MatterAttributePath path, MatterValueRow? row, uint[] accepted,
		object? value)
	{
		var cluster = MatterV13Clusters.IdToName.TryGetValue(path.Cluster, out var name)
			? name
			: $"Cluster 0x{path.Cluster:X4}";
		if (row is null)
		{
			return new MatterBrowsedValue(path.Endpoint, path.Cluster, path.Attribute, cluster,
				MatterV13Attributes.Find(path.Cluster, path.Attribute) ?? $"attribute 0x{path.Attribute:X4}",
				null, TypeOf(value), false, MatterReadOnlyReason.UnknownValue);
		}
		// Writability depends on the cluster's accepted command list, so the same row can be
		// writable on one server and not on another.
		var writable = row.IsChangeableOn(accepted, true);
		return new MatterBrowsedValue(path.Endpoint, path.Cluster, path.Attribute, cluster, row.Name,
			row.NameKey, TypeOf(row), writable,
			writable ? MatterReadOnlyReason.None : row.Change == MatterValueChange.ReadOnly
				? MatterReadOnlyReason.ReportedOnly : MatterReadOnlyReason.NotAccepted,
			row.Scale, row.Unit);
	}

	/// <summary>Returns the datatype published by an initial Browse.</summary>
	/// <param name="row">The selected wire value and optional scale multiplier.</param>
	/// <returns>The stored Float datatype for a scaled row, otherwise its wire value's datatype.</returns>
	internal static OpcUaDataType TypeOf(MatterValueRow row)
	{
		ArgumentNullException.ThrowIfNull(row);

		// A scaled row publishes a Float even when the raw wire type is an integer, because the
		// multiplier yields fractional values.
		return row.Scale.HasValue ? OpcUaDataType.Float : TypeOf(row.Type);
	}

	/// <summary>Returns the wire datatype for a value vocabulary type.</summary>
	/// <param name="type">The value type from the live value table.</param>
	/// <returns>The datatype selected during browse.</returns>
	internal static OpcUaDataType TypeOf(MatterValueType type) => type switch
	{
		MatterValueType.Boolean => OpcUaDataType.Boolean,
		MatterValueType.Signed16 => OpcUaDataType.Int32,
		_ => OpcUaDataType.UInt32
	};

	/// <summary>Returns the wire datatype for a decoded Matter value.</summary>
	/// <param name="value">The decoded runtime value.</param>
	/// <returns>The datatype which a Read adapter preserves, or <see langword="null"/> when unsupported.</returns>
	internal static OpcUaDataType? TypeOf(object? value) => value switch
	{
		bool => OpcUaDataType.Boolean,
		ulong unsigned => unsigned <= uint.MaxValue
			? OpcUaDataType.UInt32 : OpcUaDataType.UInt64,
		long signed => signed is >= int.MinValue and <= int.MaxValue
			? OpcUaDataType.Int32 : OpcUaDataType.Int64,
		float => OpcUaDataType.Float,
		double => OpcUaDataType.Double,
		string => OpcUaDataType.String,
		byte[] => OpcUaDataType.ByteString,
		_ => null
	};

	private static async Task ReadMissingAsync(
		Func<IReadOnlyList<MatterAttributePath>, CancellationToken,
			Task<IReadOnlyList<MatterAttributeReport>>> read,
		Dictionary<MatterAttributePath, MatterAttributeReport> known,
		IReadOnlyList<MatterAttributePath> paths,
		CancellationToken cancellationToken)
	{
		// Paths already in the table are never re-requested, so each phase only reads what earlier
		// phases did not return; with nothing missing, no Read is issued.
		var missing = paths.Where(path => !known.ContainsKey(path)).Distinct().ToArray();
		foreach (var chunk in missing.Chunk(PathsPerRead))
		{
			cancellationToken.ThrowIfCancellationRequested();
			foreach (var report in await read(chunk, cancellationToken).ConfigureAwait(false))
			{
				// Reports without a full endpoint, cluster and attribute cannot be keyed, so they
				// are ignored and their paths stay unknown.
				if (report.Endpoint is { } endpoint && report.Cluster is { } cluster && report.Attribute is { } attribute)
					known[new MatterAttributePath(endpoint, cluster, attribute)] = report;
			}
		}
		// Checked again after the last chunk so that cancellation during the final Read still
		// stops the browse, even when there were no chunks at all.
		cancellationToken.ThrowIfCancellationRequested();
	}

	/// <summary>Returns datatype-valid ulong values from one Read report.</summary>
	/// <param name="known">The report table for this browse attempt.</param>
	/// <param name="path">The requested attribute path.</param>
	/// <param name="single">Whether a list result is not the required scalar.</param>
	/// <returns>Unsigned list entries or one unsigned scalar; otherwise no handled values.</returns>
	private static IEnumerable<ulong> Unsigned(Dictionary<MatterAttributePath, MatterAttributeReport> known,
		MatterAttributePath path, bool single = false)
	{
		if (!known.TryGetValue(path, out var report) || report.IsStatus)
			return [];

		switch (report.Value)
		{
			// A list is accepted only when a list is expected and a scalar only when single is
			// set; any other shape yields no values rather than failing.
			case List<object> values when !single:
				// Non-ulong entries in a list are silently dropped, so a partly valid list still
				// contributes its unsigned entries.
				return values.OfType<ulong>();
			case ulong value when single:
				return [value];
		}
		return [];
	}

	private static IReadOnlyList<uint> DeviceTypes(
		Dictionary<MatterAttributePath, MatterAttributeReport> known, ushort endpoint)
	{
		if (!known.TryGetValue(new MatterAttributePath(endpoint, DescriptorCluster, DeviceTypeListAttribute),
				out var report) ||
			report.Value is not List<object> entries)
			return [];

		// Each device type entry is a struct decoded as a list; only its first field, the device
		// type id, is kept.
		return entries.OfType<List<object>>()
			.Select(entry => entry.FirstOrDefault())
			.OfType<ulong>()
			.Where(id => id <= uint.MaxValue)
			.Select(id => (uint)id)
			.ToArray();
	}
}
