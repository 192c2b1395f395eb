using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector
{
    /// <summary>
    /// Database scan scope: which Connector device to scan and which of its tables.
    /// </summary>
    public partial class DatabaseScanScope
    {
        /// <summary>
        /// Supplies every label, hint and notice string in the markup.
        /// </summary>
        [Inject]
        private IStringLocalizer<ConnectorStrings> L { get; set; } = default!;

        /// <summary>
        /// Every device, table and refusal value is read from Page and edits are written back to
        /// it, so it must be set before rendering.
        /// </summary>
        [Parameter]
        [EditorRequired]
        public Components.Pages.Connector Page { get; set; } = default!;
    }
}
