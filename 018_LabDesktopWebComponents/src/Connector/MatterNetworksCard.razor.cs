using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The Matter network catalogue on a Driver page: the Wi-Fi SSIDs and Thread datasets this driver serves.
/// Selecting a row shows that network's editor (name, the masked secret with its help) below the list.
/// </summary>
public partial class MatterNetworksCard : ComponentBase
{
    /// <summary>The owning Driver page — holds the per-driver Matter network selection and the commands.</summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = default!;

    /// <summary>The commissioned group whose Matter networks are listed.</summary>
    [Parameter, EditorRequired] public DriverGroupNode Driver { get; set; } = default!;

    /// <summary>
    /// Used by the markup for every label, tooltip, empty text and refusal message, and passed into
    /// the page's display-name and state helpers.
    /// </summary>
    [Inject] private IStringLocalizer<ConnectorStrings> L { get; set; } = default!;

    /// <summary>
    /// Built once per type and shared by every card; the Add Wi-Fi and Add Thread buttons both draw
    /// this glyph.
    /// </summary>
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);

    /// <summary>
    /// The Remove button's glyph, also built once and shared by every card.
    /// </summary>
    private static readonly string DeleteGlyph = char.ConvertFromUtf32(0xE667);
}
