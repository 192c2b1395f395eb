using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Feedback;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Account;

/// <summary>
/// The Report key — an icon-only toolbar button that takes a capture and opens the report form
/// (<see cref="ReportForm"/>) with it.
/// </summary>
public class ReportKey : ObservingComponent
{
    /// <summary>The report glyph shown on the key.</summary>
    internal static readonly string ReportGlyph = char.ConvertFromUtf32(0xE2EE);

    [Inject] private ReportFormState Form { get; set; } = null!;
    /// <summary>The shared command gate, for availability and the refusal message.</summary>
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    /// <summary>The account, for the refusal; null is tolerated.</summary>
    [Inject] private IAccountService AccountSvc { get; set; } = null!;
    [Inject] private IUiAutomationService Ui { get; set; } = null!;
    /// <summary><see cref="WebHostOptions.IsVisitorShowcase"/> decides about offering the gesture at all.</summary>
    [Inject] private WebHostOptions Host { get; set; } = null!;
    [Inject] private IStringLocalizer<ShellStrings> Shell { get; set; } = null!;
    [Inject] private IStringLocalizer<AccountStrings> L { get; set; } = null!;

    /// <see cref="ObservingComponent"/> re-renders on any change to the form, the gate or the account —
    /// the key's "capturing" tooltip and its disabled state move with them.
    protected override void OnInitialized()
    {
        // The key observes the form mainly for IsCapturing, which changes its tooltip and disabled
        // state.
        Observe(Form);
        // Availability and the refusal follow the gate's changes.
        Observe(h => Gate.Changed += h, h => Gate.Changed -= h);
        // Copied to a local so the subscribe and unsubscribe lambdas both use the same instance;
        // the account may be null here, unlike in the form.
        var account = AccountSvc;
        if (account is not null)
            Observe(h => account.Changed += h, h => account.Changed -= h);
    }

    // Offered and the refusal line both come from the shared StationReportAccess gate.
    private bool Offered => StationReportAccess.IsOffered(Gate.Can(LocalPermission.ReportsSend), Host.IsVisitorShowcase);
    private ReportRefusal Refusal => StationReportAccess.RefusalOf(Gate.IsLocal, AccountSvc);
    /// <summary>
    /// Capturing takes precedence over any refusal; the refusal uses the short wording shared with
    /// the dialog form.
    /// </summary>
    private string? Reason => Form.IsCapturing
        ? L["Report_Capturing"].Value
        : Refusal is not ReportRefusal.None ? ReportForm.NoticeOf(Refusal, shortForm: true, L) : null;

    /// <summary>
    /// Takes a capture and opens the report form with it, unless the gesture is unavailable right now.
    /// </summary>
    private async Task PressAsync()
    {
        // Reason is non-null while capturing, so a second press during a capture is ignored rather
        // than starting another.
        if (!Offered || Reason is not null)
            return;
        // Capture comes before opening, so the form opens already holding the screenshot or a
        // capture problem.
        await Form.CaptureAndOpenAsync(Ui);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ToolbarButton>(0);
        builder.AddComponentParameter(1, "Class", "shell-report-key");
        builder.AddComponentParameter(2, "IconOnly", true);
        builder.AddComponentParameter(3, "Glyph", ReportGlyph);
        builder.AddComponentParameter(4, "Label", Shell["Titlebar_Report"].Value);
        builder.AddComponentParameter(5, "Permitted", Offered);
        // Permitted and Disabled are separate: not offered hides or disables the key entirely, a
        // refusal only disables it with its reason as tooltip.
        builder.AddComponentParameter(6, "Disabled", Reason is not null);
        // The reason replaces the normal tooltip, so the user sees why the key is disabled.
        builder.AddComponentParameter(7, "Tooltip", Reason ?? Shell["Titlebar_ReportTooltip"].Value);
        // Bound to this component so its re-render follows the press.
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create(this, PressAsync));
        builder.CloseComponent();
    }
}
