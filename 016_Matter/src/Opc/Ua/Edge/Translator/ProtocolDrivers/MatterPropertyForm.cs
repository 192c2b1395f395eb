using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The per-value vocabulary published on a Matter item.
/// </summary>
internal sealed class MatterPropertyForm : GenericForm
{
	/// <summary>The key under which the value's display name is looked up.</summary>
	[JsonProperty("matter:nameKey", NullValueHandling = NullValueHandling.Ignore)]
	public string? NameKey { get; set; }

	/// <summary>
	/// Why a value offered by the browse cannot be written.
	/// </summary>
	[JsonProperty("matter:readOnlyReason", NullValueHandling = NullValueHandling.Ignore)]
	public string? ReadOnlyReason { get; set; }

	/// <summary>
	/// The multiplier which converts the raw attribute to its published
	/// value.
	/// </summary>
	[JsonProperty("matter:scale", NullValueHandling = NullValueHandling.Ignore)]
	public double? Scale { get; set; }

	/// <summary>The unit expressed by this value, when known.</summary>
	[JsonProperty("matter:unit", NullValueHandling = NullValueHandling.Ignore)]
	public string? Unit { get; set; }
}
