using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// The structural chrome the board wraps around every placed component: its stacking layer and
/// the caption strip drawn above the component body, the presentation state of a
/// <see cref="ComponentViewModel"/>.
/// </summary>
public class ComponentChrome : ComponentBase
{
    /// <summary>The clamp range of a component's reported layer.</summary>
    private const int LayerRange = 400_000_000;

    /// <summary>The chrome strip's offset above the component's layer.</summary>
    private const int ChromeBand = 500_000_000;

    /// <summary>The content's offset above the component's layer: above every component's chrome.</summary>
    private const int ContentBand = 1_500_000_000;

    /// <summary>The component to decorate.</summary>
    [Parameter, EditorRequired] public ComponentViewModel Vm { get; set; } = null!;

    /// <summary>Kind-specific CSS classes, applied after the fill/frame classes.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>Marks the component body inert, taking its controls out of interaction.</summary>
    [Parameter] public bool Inert { get; set; }

    /// <summary>The component body, inside the faults boundary.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>The component's layer inside the clamped range.</summary>
    private int Layer => Math.Clamp(Vm.Z, -LayerRange, LayerRange);

    /// <summary>The chrome's band: a component's own strip is part of the layer it belongs to.</summary>
    private int ChromeLayer => Layer + ChromeBand;

    /// <summary>The contents' band: always above the block's own chrome.</summary>
    private int ContentLayer => Layer + ContentBand;

    /// <summary>The fill/frame appearance classes, shared by the figure and its caption band.</summary>
    private string Appearance
        => (Vm.ShowFrame ? " framed" : null) + (Vm.ShowBackground ? " filled" : null);

    /// <summary>The caption band's class list.</summary>
    private string ChromeClass => "dash-component-chrome" + Appearance;

    /// <summary>
    /// The caption band's stacking, its fill colours while a background is shown, and its frame
    /// width when a frame of other than one pixel is shown.
    /// </summary>
    private string ChromeStyle
        => $"z-index:{ChromeLayer}"
         + (Vm.ShowBackground
               ? $";--{FillLight}:{Vm.BackgroundColorLight};--{FillDark}:{Vm.BackgroundColorDark}"
               : null)
         + ((Vm.ShowFrame && Vm.FrameThickness != 1)
               ? $";--{FrameWidth}:{Vm.FrameThickness}px"
               : null);

    /// <summary>
    /// The content's stacking, its scale when not one, the caption ink while a caption with ink
    /// is shown, and the stated point size of a captioned command that uses one.
    /// </summary>
    private string ContentStyle
        => $"z-index:{ContentLayer}"
         + (Math.Abs(Vm.ContentScale - 1d) < double.Epsilon
               ? null
               : string.Create(
                     System.Globalization.CultureInfo.InvariantCulture,
                     $";--{ContentScale}:{Vm.ContentScale:0.###}"))
         + (Vm.HasCaption && Vm.HasCaptionInk
               ? $";--{TitleInkLight}:{Vm.CaptionColorLight};--{TitleInkDark}:{Vm.CaptionColorDark}"
               : null)
         + (Vm.HasCaption && Vm is CommandComponentViewModel command && command.UsesStatedSize
               ? string.Create(
                     System.Globalization.CultureInfo.InvariantCulture,
                     $";--{CommandSizeCustomProperty}:{command.StatedSizePoints}pt")
               : null);

    /// <summary>The command when an answer is shown, else null.</summary>
    private CommandComponentViewModel? Answering => Vm is CommandComponentViewModel
    {
        // The caption shows an answer only for a command that has feedback. Every other component
        // kind shows the plain caption.
        HasFeedback: true,
    } command
        ? command
        : null;

    /// <summary>The body's reading-quality marker: <c>bad</c> while the component shows a bad reading.</summary>
    private string? Quality => Vm.HasBadReading ? "bad" : null;

    /// <summary>The command when its last action was refused, else null.</summary>
    private CommandComponentViewModel? BlockedCommand => Vm is CommandComponentViewModel
    {
        HasBlockedCommand: true,
    } command
        ? command
        : null;

    /// <summary>The body's refusal marker.</summary>
    private string? Lock => BlockedCommand is null ? null : "permission";

    /// <summary>The refused command's reason, shown as the body's tooltip.</summary>
    private string? LockReason => BlockedCommand?.AuthorizationReason;

    /// <summary>
    /// The faulting block's region — its caption is what tells the user which control vanished.
    /// </summary>
    private string FaultRegion
        => Vm.HasCaption
               ? $"{Vm.DisplayName} component '{Vm.Caption}'"
               : $"{Vm.DisplayName} component";

    /// <summary>The caption's class list, with a fixed size for a type that declares one.</summary>
    private string TitleClass
        => DisplaySurface.Text("dash-component-title", Vm.UsesFixedCaptionSize);

    /// <summary>
    /// The caption's inline style: the stated pixel size for a type with a fixed caption size,
    /// a measured reserve for every other.
    /// </summary>
    private string? TitleStyle
        => Vm.UsesFixedCaptionSize
               ? DisplaySurface.StatedPixels(Vm.CaptionFontSizePx)
               : DisplaySurface.Reserve(Vm.CaptionReserve);

    /// <summary>The full class list of the content element.</summary>
    private string CssClass
        => "dash-component"
         + Appearance
         + (string.IsNullOrEmpty(Class) ? null : " " + Class);

    /// <summary>
    /// These are the names of CSS custom properties the styles read. Renaming one here means
    /// renaming it in the stylesheet as well.
    /// </summary>
    private const string ContentScale = "cmp-scale";
    private const string FillLight = "dash-fill-light";
    private const string FillDark = "dash-fill-dark";
    private const string FrameWidth = "dash-frame-width";
    private const string TitleInkLight = "dash-title-ink-light";
    private const string TitleInkDark = "dash-title-ink-dark";
    private const string CommandSizeCustomProperty = "dash-command-type";

    /// <summary>
    /// The chrome strip and the content are sibling elements, so each can take its own z-index. The
    /// layer is clamped to plus or minus 400,000,000. The strip adds 500,000,000, which gives a
    /// range of 100,000,000 to 900,000,000. The content adds 1,500,000,000, which gives
    /// 1,100,000,000 to 1,900,000,000. Every component's content therefore sits above every chrome,
    /// and all values fit in an int.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ChromeClass);
        builder.AddAttribute(2, "style", ChromeStyle);
        // The strip is decoration only. The caption that assistive technology reads is rendered
        // inside the content element.
        builder.AddAttribute(3, "aria-hidden", "true");
        builder.CloseElement();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", CssClass);
        builder.AddAttribute(6, "style", ContentStyle);
        // Blazor omits a boolean attribute when its value is false, so inert appears only when
        // requested. The quality, lock and title attributes built from null are omitted in the
        // same way.
        builder.AddAttribute(7, "inert", Inert);
        builder.AddAttribute(8, "data-fentatia-quality", Quality);
        builder.AddAttribute(9, "data-fentatia-locked", Lock);
        builder.AddAttribute(10, "title", LockReason);
        if (Vm.HasCaption)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", TitleClass);
            builder.AddAttribute(13, "style", TitleStyle);
            builder.AddAttribute(14, "title", Vm.Caption);
            // With an answer, the caption and the feedback go in separate spans so they can be
            // styled apart. The feedback is hidden from assistive technology and exposed as a
            // tooltip.
            if (Answering is { } answering)
            {
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "dash-title-caption");
                builder.AddContent(17, Vm.Caption);
                builder.CloseElement();
                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", AnswerClass(answering));
                builder.AddAttribute(20, "title", answering.Feedback);
                builder.AddAttribute(21, "aria-hidden", "true");
                builder.AddContent(22, answering.Feedback);
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(23, Vm.Caption);
            }
            builder.CloseElement();
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "dash-component-body");
        // Only the body sits inside the fault boundary. The caption still renders when the body
        // faults, and FaultRegion names which control failed.
        builder.OpenComponent<RegionBoundary>(26);
        builder.AddComponentParameter(27, "Region", FaultRegion);
        builder.AddComponentParameter(28, "Source", LogSource.Web);
        builder.AddComponentParameter(29, "ChildContent",
            (RenderFragment)(inner => inner.AddContent(30, ChildContent)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    private static string AnswerClass(CommandComponentViewModel command)
        => command.FeedbackIsError ? "dash-title-answer error" : "dash-title-answer";
}
