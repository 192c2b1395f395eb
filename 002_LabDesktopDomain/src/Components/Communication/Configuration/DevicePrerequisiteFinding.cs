using System.Collections.Generic;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// One finding that a device's driver needs an outside component installed first:
/// the prerequisite it concerns, the status line's text, and the install instructions.
/// </summary>
public sealed record DevicePrerequisiteFinding
{
    /// <inheritdoc cref="DevicePrerequisiteFinding" />
    public DevicePrerequisiteFinding(DriverPrerequisite Prerequisite, string Case, string Subject, IReadOnlyList<string> Present, string Finding, string PresentText)
    {
        // Present is kept as the list passed in, so record equality compares it by reference and
        // not by its items.
        this.Prerequisite = Prerequisite;
        this.Case = Case;
        this.Subject = Subject;
        this.Present = Present;
        this.Finding = Finding;
        this.PresentText = PresentText;
    }

    /// <summary>The prerequisite record this finding reads.</summary>
    public DriverPrerequisite Prerequisite { get; init; }

    /// <summary>The case the finding comes from.</summary>
    public string Case { get; init; }

    /// <summary>The concern whose shape was checked, such as a driver.</summary>
    public string Subject { get; init; }

    /// <summary>The installed libraries found.</summary>
    public IReadOnlyList<string> Present { get; init; }

    /// <summary>The status line's text for the failure.</summary>
    public string Finding { get; init; }

    /// <summary>The present version, in the plain-language sentence's middle.</summary>
    public string PresentText { get; init; }

    /// <summary>
    /// The complete install instructions: the finding, what the prerequisite is, the
    /// steps to install it, and the present version.
    /// </summary>
    public string Instructions => $"{Finding} {Prerequisite.What} {Prerequisite.Steps} {PresentText}";

    /// <summary>Splits the finding into its parts.</summary>
    public void Deconstruct(out DriverPrerequisite Prerequisite, out string Case, out string Subject, out IReadOnlyList<string> Present, out string Finding, out string PresentText)
    {
        // Part order matches the constructor, Prerequisite first, PresentText last.
        Prerequisite = this.Prerequisite;
        Case = this.Case;
        Subject = this.Subject;
        Present = this.Present;
        Finding = this.Finding;
        PresentText = this.PresentText;
    }
}
