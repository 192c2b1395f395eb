using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/**
 * @brief Dispositivo Generic: tarjetas de mensajes (notación ASCII/hex, fin de mensaje,
 * marcadores y tiempos) y de checksum.
 *
 * Cada cambio pasa por la página, que puede rechazarlo o confirmarlo con CommitDeviceEdit.
 */
public partial class GenericDeviceCards : ComponentBase
{
   [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = default!;
   [Parameter, EditorRequired] public DeviceNode Device { get; set; } = default!;
   [Inject] private IStringLocalizer<Application.Resources.ConnectorStrings> LayerText { get; set; } = default!;
   [Inject] private IStringLocalizer<Web.Resources.ConnectorStrings> L { get; set; } = default!;
   [Inject] private IActionFeed Feed { get; set; } = default!;

   /// <summary>
   /// Shared path for every edit: the page may refuse, and then the device is left untouched and
   /// nothing is committed. The mutation runs before CommitDeviceEdit so the commit sees the new
   /// value.
   /// </summary>
   private void Set(Action mutate)
   {
      if (Page.ConfigureEditRefused())
      {
         return;
      }

      mutate();
      Page.CommitDeviceEdit(Device);
   }

   // Un fin de mensaje distinto del terminador deja la ubicación del checksum antes del fin.
   private void SetMessageEnd(GenericMessageEnd end) => Set(() =>
   {
      Device.GenericMessageEnd = end;

      // Only a terminator end keeps the current checksum placement (a checksum after the end needs
      // a terminator); any other end resets it to BeforeEnd.
      if (end != GenericMessageEnd.Terminator)
      {
         Device.GenericChecksumPlacement = GenericChecksumPlacement.BeforeEnd;
      }
   });

   /// <summary>
   /// This does not use Set, because the rejected case needs its own notice.
   /// </summary>
   private void SetNotation(GenericNotation notation)
   {
      if (Page.ConfigureEditRefused())
      {
         return;
      }

      // A false return means the notation change was rejected. The notice is shown and no commit
      // follows.
      if (!Device.SetGenericNotation(notation))
      {
         Feed.Report(LayerText["Generic_NotationNotConverted"], true);
         return;
      }

      Page.CommitDeviceEdit(Device);
   }

   // Texto de ayuda en la notación activa (Ascii: "\r\n"; Hex: "0D 0A").
   private string Placeholder(string text, string hex)
      => Device.GenericNotation == GenericNotation.Hex ? hex : text;
}
