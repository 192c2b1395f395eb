using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Resources;

namespace Lab.Desktop.Web.Components.Runtime
{
    /// <summary>
    /// A command button with its face colours, optional glyph and command feedback.
    /// </summary>
    public partial class ButtonView : ComponentViewBase<ButtonComponentViewModel>
    {
        /// <summary>
        /// Empty when no stated size applies, which lets FaceAndSize leave out the separator.
        /// </summary>
        private string CommandSize { get => DisplaySurface.StatedFamily(Model.UsesStatedSize, Model.StatedSizePoints); }

        // The face colours, followed by the stated size declaration when there is one.
        private string FaceAndSize => CommandSize.Length == 0 ? FaceStyle : $"{FaceStyle};{CommandSize}";

        private string CaptionClass { get => DisplaySurface.Text(null, Model.UsesStatedSize); }

        private string CaptionStyle { get => DisplaySurface.Size(Model.UsesStatedSize, Model.StatedSizePoints, Model.TextReserve); }

        private bool CanRun => Model.CanRun();

        // The lock's reason while locked, the command's own block reason otherwise.
        private string BlockReason => Model.IsLocked ? Model.AuthorizationReason : Model.CommandBlockReason;

        // The button's tooltip: the block reason when there is one, the button text otherwise.
        private string KeyTitle => BlockReason.Length > 0 ? BlockReason : Model.ButtonText;

        /// <summary>
        /// These four custom properties are what the cmd-faced class reads, so the face and ink
        /// follow the light or dark theme without a re-render.
        /// </summary>
        private string FaceStyle => "--cmd-face-light:" + Model.ColorLight +
            ";--cmd-face-dark:" + Model.ColorDark +
            ";--cmd-ink-light:" + Model.InkLight +
            ";--cmd-ink-dark:" + Model.InkDark;

        /// <summary>
        /// Checked again at click time; a disabled attribute from an earlier render does not prove
        /// the command can still run.
        /// </summary>
        private async Task RunAsync()
        {
            if (!Model.CanRun())
            {
                return;
            }
            // Feedback from the run is shown only after this re-render, once the command has
            // finished.
            await Model.RunAsync();
            StateHasChanged();
        }
    }
}
