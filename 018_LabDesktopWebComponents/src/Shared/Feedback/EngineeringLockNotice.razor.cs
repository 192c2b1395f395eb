/*
 * Shows a caution banner that explains why editing is locked, and the runtime-stopped case takes
 * precedence over the engineering lock. When StationStopped is true it renders the runtime-stopped
 * banner and ignores Visible. Otherwise it shows the engineering-lock banner only if Visible is
 * true, and it renders nothing when both flags are false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Web.Components.Shared.Feedback
{
    public class EngineeringLockNotice : ComponentBase
    {
        [Parameter] public bool Visible { get; set; }
        [Parameter] public bool StationStopped { get; set; }

        [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = default!;
        [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.SharedStrings> L { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (StationStopped)
            {
                builder.OpenComponent<Banner>(0);
                builder.AddComponentParameter(1, "Severity", Banner.BannerSeverity.Caution);
                builder.AddComponentParameter(2, "Title", StationLockRefusalText.RuntimeStopped(Vocabulary));
                builder.AddComponentParameter(3, "Class", "engineering-lock-notice");
                builder.AddAttribute(4, "ChildContent", (RenderFragment)(body => body.AddContent(5, L["Lock_RuntimeStoppedBody"].Value)));
                builder.CloseComponent();
                // Returning here keeps the two banners from appearing together.
                return;
            }

            if (Visible)
            {
                // Sequence numbers 6 to 11 differ from the other branch's 0 to 5, so switching
                // between the two cases makes the renderer replace the banner instead of updating
                // it in place.
                builder.OpenComponent<Banner>(6);
                builder.AddComponentParameter(7, "Severity", Banner.BannerSeverity.Caution);
                builder.AddComponentParameter(8, "Title", L["Lock_EngineeringTitle"].Value);
                builder.AddComponentParameter(9, "Class", "engineering-lock-notice");
                builder.AddAttribute(10, "ChildContent", (RenderFragment)(body => body.AddContent(11, L["Lock_EngineeringBody"].Value)));
                builder.CloseComponent();
            }
        }
    }
}
