using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Web.Resources;

using LabVocabulary = Lab.Desktop.Application.Resources.SharedStrings;

namespace Lab.Desktop.Web.Components.Runtime
{
    public partial class AlarmBannerView
    {
        // Icon-font glyph shown at 13 px for an acknowledged row.
        private static readonly string AckedGlyph = char.ConvertFromUtf32(0xE45C);

        // The two display colours become one "--alarm-fill-light:…;--alarm-fill-dark:…"
        // declaration the stylesheet reads back through var(). Null when the author turned
        // the background off, so no empty declaration reaches the rendered surface.
        private string FillPair => Model.ShowBackground
            ? $"--alarm-fill-light:{Model.BackgroundColorLight};--alarm-fill-dark:{Model.BackgroundColorDark}"
            : null;

        // One per-severity chip's unacknowledged readout: one, or the count.
        private string UnackedText(AlarmSeverityCount count) =>
            count.Unacked == 1
                ? L["Alarms_ChipUnackedOne"]
                : L["Alarms_ChipUnackedMany", count.Unacked];

        // The chip's style class for a priority.
        private static string Severity(AlarmPriority priority) => priority switch
        {
            AlarmPriority.Critical => "critical",
            AlarmPriority.High     => "high",
            AlarmPriority.Medium   => "medium",
            _                      => "low",
        };

        /// <summary>
        /// A row still settling after an acknowledgement takes the settling class ahead of the
        /// unacked one, so it never carries both.
        /// </summary>
        private string RowClass(AlarmBannerRowViewModel row)
        {
            if (Model.IsSettling(row))
            {
                return "settling";
            }

            return Model.ShowAcknowledgement && row.CanAck ? "unacked" : null;
        }

        /// <summary>
        /// While locked, the authorization reason replaces the count, so the operator sees why the
        /// button is disabled rather than how many alarms it would clear.
        /// </summary>
        private string AckAllTitle => Model.IsLocked
            ? Model.AuthorizationReason
            : Model.UnackedCount == 1
                ? L["Alarms_AckAllOneTitle"]
                : L["Alarms_AckAllManyTitle", Model.UnackedCount];

        private string AckTitle(AlarmBannerRowViewModel row) => Model.IsLocked
            ? Model.AuthorizationReason
            : L["Alarms_AckRowTitle", row.Name];

        /// <summary>
        /// The guard is repeated here because the button's disabled state reflects the last render,
        /// and a click can land after the model has changed.
        /// </summary>
        private async Task AckAsync(AlarmBannerRowViewModel row)
        {
            if (!Model.CanAck(row))
            {
                return;
            }

            // The re-render follows the await so the row's new state shows once the
            // acknowledgement has finished, not before.
            await Model.AckAsync(row);
            StateHasChanged();
        }

        private async Task AckAllAsync()
        {
            if (!Model.CanAckAll())
            {
                return;
            }

            await Model.AckAllAsync();
            StateHasChanged();
        }
    }
}
