using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>The Connector dialog's working copy of a discovered tag. The discovered source is never toggled; only the dialog's copy takes the user's choice.</summary>
public sealed class DiscoveredTagItem
{
	public DiscoveredTagItem(Tag source)
	{
		Source = source;
		Name = source.Name;
		// The type is captured once as text; the access name is localized on each call because it
		// depends on the localizer.
		TypeText = source.OpcUaType.ToString();
	}

	public Tag Source { get; }

	public string Name { get; }

	/// <summary>The access type by its display name.</summary>
	public string AccessText(Microsoft.Extensions.Localization.IStringLocalizer text) => ConnectorOptionNames.For(Source.AccessType, text);

	public string TypeText { get; }

	/// <summary>Whether this point will be added; on by default.</summary>
	public bool IsSelected { get; set; } = true;
}
