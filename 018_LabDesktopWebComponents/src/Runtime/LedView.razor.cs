using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// LED colour and the state-driven glyph. Every colour, glyph, and label decision is owned by
/// <see cref="LedComponentViewModel"/>; this component only walks the result into markup.
///
/// A lamp that writes its state shows it as a text pill; otherwise it shows the current glyph
/// when there is one, and a dot when there is not.
/// </summary>
public partial class LedView
{
    /// <summary>
    /// The room for the state pill: the stated size when the placement uses one, the text's
    /// reserve otherwise.
    /// </summary>
    private string StateRoomStyle => DisplaySurface.Size(
        Model.UsesStatedSize, Model.StatedSizePoints, Model.TextReserve);

    /// <summary>The state pill's room class, sized by the stated size when the placement uses one.</summary>
    private string StateRoomClass => DisplaySurface.Text("state-room", Model.UsesStatedSize);

    /// <summary>How the dot reads: plain for a good, claimed state; "unclaimed" for a good value
    /// with no state; "hollow" when the value is not good.</summary>
    private string LampState => Model.IsGood ? (Model.HasState ? null : "unclaimed") : "hollow";

    /// <summary>How the state-as-text pill reads: "no-reading" when the value is not good.</summary>
    private string PillState => Model.IsGood ? (Model.HasState ? null : "unclaimed") : "no-reading";

    /// <summary>Whether the glyph, dot or pill carries the flashing animation.</summary>
    private string Blink => Model.IsBlinking ? "blink" : null;
}
