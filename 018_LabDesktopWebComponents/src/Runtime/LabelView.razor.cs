using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>The label as it runs: the authored face <see cref="LabelComponentViewModel"/>
/// resolved.</summary>
public partial class LabelView
{
    /// <summary>
    /// The box's class: <c>cmp-label</c> with the bold, italic and inked modifiers the model
    /// asks for.
    /// </summary>
    private string BoxClass
        => $"cmp-label{(Model.Bold ? " is-bold" : null)}{(Model.Italic ? " is-italic" : null)}{(Model.HasInkColor ? " is-inked" : null)}";

    /// <summary>
    /// The text's alignment and anchor, then the ink the engineer chose, handed down as custom
    /// properties the sheet reads.
    /// </summary>
    private string BoxStyle
        => $"--label-align:{LabelComponentViewModel.AlignCss(Model.HorizontalAlignment)};"
         + $"--label-anchor:{LabelComponentViewModel.AnchorCss(Model.VerticalAlignment)}{Ink}";

    /// <summary>
    /// The leading semicolon closes the anchor declaration in BoxStyle; without an ink colour
    /// nothing is appended and the style ends after the anchor.
    /// </summary>
    private string Ink => Model.HasInkColor
        ? $";--label-ink-light:{Model.ColorLight};--label-ink-dark:{Model.ColorDark}"
        : string.Empty;

    /// <summary>The text's class, sized by the stated size when the placement uses one.</summary>
    private string TextClass => DisplaySurface.Text("text", Model.UsesStatedSize);

    /// <summary>The stated size in points when the placement uses one, the reserved room
    /// otherwise.</summary>
    private string TextStyle => Model.UsesStatedSize
        ? DisplaySurface.StatedPoints(Model.FontSizePoints)
        : DisplaySurface.Reserve(Model.TextReserve);
}
