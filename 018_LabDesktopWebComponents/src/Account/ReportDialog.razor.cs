using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Feedback;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Account;

/// <summary>
/// The modal Report dialog — shows <see cref="ReportForm"/> in its dialog mode while the shared
/// <see cref="ReportFormState"/> is open. The dialog scrolls when the form outgrows the window.
/// </summary>
public class ReportDialog : ObservingComponent
{
    [Inject] private ReportFormState Form { get; set; } = null!;
    [Inject] private IStringLocalizer<AccountStrings> L { get; set; } = null!;

    /// <summary>Re-renders when the shared form changes, including opening and closing.</summary>
    protected override void OnInitialized() => Observe(Form);

    /// <summary>The dialog's close control closes the shared form.</summary>
    private Task CloseAsync()
    {
        Form.Close();
        return Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Dialog>(0);
        // Visibility follows the shared state only; opening happens elsewhere, through the key.
        builder.AddComponentParameter(1, "Open", Form.IsOpen);
        builder.AddComponentParameter(2, "Title", L["Report_DialogTitle"].Value);
        // Closing the dialog closes the shared form, keeping IsOpen and the dialog in step.
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, CloseAsync));
        builder.AddComponentParameter(4, "Wide", true);
        builder.AddComponentParameter(5, "Scrollable", true);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content =>
        {
            // The nested sequence numbers continue from the outer ones; they only need to be
            // stable within this fragment.
            content.OpenComponent<ReportForm>(7);
            // Dialog mode gives the Close button and the short refusal wording.
            content.AddComponentParameter(8, "InDialog", true);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
