/*
 * Turns a scale's band rows into display text for the editor: each band's title, upper-bound
 * caption, colour and tone name, plus the name of the target's source. Bound text passes through
 * StationDecimal with the Separator parameter, and the fixed wording comes from the localizer.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorScaleBands : ComponentBase
{
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.DashboardStrings> L { get; set; } = null!;
    [Parameter, EditorRequired] public ScaleBandRows Bands { get; set; } = null!;
    [Parameter] public ScaleTargetField? Target { get; set; }
    [Parameter] public IReadOnlyList<AddressSuggestion> TargetSuggestions { get; set; } = [];
    [Parameter] public int MaxSuggestions { get; set; }
    /// <summary>
    /// When false, every band title falls back to its ordinal, even if a label was typed.
    /// </summary>
    [Parameter] public bool NamesState { get; set; } = true;

    /// <summary>How the operator's station writes a decimal — the CLR's invariant dot re-spelt
    /// for this station and taken back to it. The band edge and the reference value are shown
    /// and taken in the station's spelling; the wording and addresses stay exactly as the
    /// operator typed them.</summary>
    [Parameter] public DecimalSeparatorStyle Separator { get; set; }

    /// <summary>
    /// A null change value becomes an empty string, so handlers always get text.
    /// </summary>
    private static string S(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;
    /// <summary>
    /// Shown and Taken convert in opposite directions with the same Separator.
    /// </summary>
    private string Shown(string text)
    => StationDecimal.Show(text, Separator);
    private string Taken(string text)
    => StationDecimal.Take(text, Separator);
    /// <summary>
    /// The label is trimmed before the test, so a blank label like "  " on the third band is titled
    /// with Scale_BandOrdinal formatted with 3.
    /// </summary>
    private string BandTitle(ScaleBandRowViewModel row, int ordinal)
    => NamesState && row.Label.Trim().Length > 0
        ? row.Label.Trim()
        : L["Scale_BandOrdinal", ordinal];
    /// <summary>
    /// A blank bound gives Scale_NoBoundYet; otherwise the trimmed bound is re-spelt for the
    /// station before it goes into Scale_BoundUpTo.
    /// </summary>
    private string BandBound(ScaleBandRowViewModel row)
    => row.UpperBoundText.Trim().Length > 0
        ? L["Scale_BoundUpTo", Shown(row.UpperBoundText.Trim())]
        : L["Scale_NoBoundYet"];
    /// <summary>
    /// When ColorVar returns null, the neutral CSS colour variable is used.
    /// </summary>
    private static string BandInk(ScaleBandRowViewModel row)
    => SemanticToneInk.ColorVar(row.Tone) ?? "var(--color-neutral)";
    /// <summary>
    /// Any tone other than the four listed is named neutral.
    /// </summary>
    private string ToneName(SemanticTone tone) => tone switch
    {
        SemanticTone.Information => L["Scale_ToneInformation"],
        SemanticTone.Success => L["Scale_ToneSuccess"],
        SemanticTone.Caution => L["Scale_ToneCaution"],
        SemanticTone.Critical => L["Scale_ToneCritical"],
        _ => L["Scale_ToneNeutral"],
    };
    /// <summary>
    /// Any source other than Constant or Address is named as nothing.
    /// </summary>
    private string SourceName(ScaleTargetSource source) => source switch
    {
        ScaleTargetSource.Constant => L["Scale_SourceConstant"],
        ScaleTargetSource.Address => L["Scale_SourceAddress"],
        _ => L["Scale_SourceNothing"],
    };
}
