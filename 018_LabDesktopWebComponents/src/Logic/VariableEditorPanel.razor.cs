using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using LogicResources = Lab.Desktop.Web.Resources.LogicStrings;
using SharedResources = Lab.Desktop.Application.Resources.SharedStrings;

namespace Lab.Desktop.Web.Components.Logic;

// The variable's own editor on `Pages.Logic`. It covers identity (name, kind,
// output type, unit and description), the formula for an expression, and the
// initial value and retentive flag for a memory. A memory can also get a
// direct value write. The right column previews the current value. For an
// expression, it also lists the points the formula references.
//
// The editable parts sit inside `EngineeringReadOnlySurface`, so they go
// read-only in place while `Page.LogicEditorLocked` is set.
// Always `Page!` -- only ever instantiated as `Pages.Logic`'s own child.
public partial class VariableEditorPanel
{
    // The page itself (the "server truth" this panel's useless-without-it
    // fields all bind/read through) -- the panel never reaches back into the
    // page any other way, matching the app's own component-as-projection shape.
    [Parameter, EditorRequired] public Pages.Logic Page { get; set; } = default!;

    /// <summary>
    /// Shared strings, used only for the value-category names of output types and of icon-valued
    /// referenced points, so those read the same as elsewhere in the app.
    /// </summary>
    [Inject] private IStringLocalizer<SharedResources> Vocabulary { get; set; } = default!;
    /// <summary>
    /// Strings for the logic screen, holding every label, heading and hint this panel shows.
    /// </summary>
    [Inject] private IStringLocalizer<LogicResources> L { get; set; } = default!;

    /// <summary>
    /// Header glyph and subtitle follow only `Page.IsMemoryKind`. Any kind that is not memory gets
    /// the expression look.
    /// </summary>
    private string Glyph => Page.IsMemoryKind ? NodeGlyphs.MemoryVariable : NodeGlyphs.ExpressionVariable;
    private string Sub => Page.IsMemoryKind ? L["Variable_SubMemory"] : L["Variable_SubExpression"];

    /// <summary>
    /// Any kind other than `Memory` falls to the expression label. A new kind would need its own
    /// branch here to show a name of its own.
    /// </summary>
    private string KindName(VariableKind kind) =>
        kind == VariableKind.Memory ? L["Variable_KindMemory"] : L["Variable_KindExpression"];

    // Only the file name of `PreviewImagePath` is used. It is served from the
    // host's asset-files mount. It is escaped once here because the file name is
    // user data (e.g. space-containing paste names).
    private string? PreviewImageUrl => Page.PreviewImagePath is { Length: > 0 } p
        ? $"/asset-files/{Uri.EscapeDataString(Path.GetFileName(p))}"
        : null;
}
