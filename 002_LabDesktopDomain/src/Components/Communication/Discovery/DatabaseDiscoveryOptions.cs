namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>
/// The options of a database discovery: the device to use and an optional table pattern.
/// </summary>
public sealed record DatabaseDiscoveryOptions(Guid DeviceId, string? Tables = null) : DeviceDiscoveryOptions
{
	/// <summary>
	/// The most table rows that the suggestions are allowed to offer.
	/// </summary>
	public const int MaximumTables = 100;

	/// <summary>
	/// The most value rows that the suggestions are allowed to offer.
	/// </summary>
	public const int MaximumValues = 500;

	/// <summary>
	/// The most characters that the system is willing to accept inside one table pattern.
	/// </summary>
	public const int MaximumPatternLength = 128;
}
