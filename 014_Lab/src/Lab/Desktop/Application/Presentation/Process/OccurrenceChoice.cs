using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>One occurrence the operator may select, with whether it is always armed.</summary>
public sealed class OccurrenceChoice
{
    public OccurrenceChoice(Guid occurrenceId, string name, bool isAlways, bool isSelected)
    {
        OccurrenceId = occurrenceId;
        Name = name;
        IsAlways = isAlways;
        IsSelected = isSelected;
    }

    public Guid OccurrenceId { get; }

    public string Name { get; }

    public bool IsAlways { get; }

    /// <summary>The name, worded as always armed when it is.</summary>
    public string Label(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The name is passed into the localized wording so the translation decides where it
        // appears.
        return IsAlways ? text["Occurrence_AlwaysArmed", Name] : Name;
    }

    /// <summary>
    /// Settable so the view can toggle it, unlike the other members, which are fixed at
    /// construction.
    /// </summary>
    public bool IsSelected { get; set; }
}
