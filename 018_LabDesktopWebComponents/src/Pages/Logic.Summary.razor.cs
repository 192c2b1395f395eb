using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Web.Components.Layout;

namespace Lab.Desktop.Web.Components.Pages;

/// <summary>
/// The Logic workspace page. A shared logic tree (folders plus the
/// kind roots — Variables, Actions, Triggers, Alarms — and the
/// workspace resources) on the left, and a detail pane on the right
/// whose content follows the current selection.
///
/// <para><b>Context model.</b> Together the tree selection and the
/// active tool-window tab form a <see cref="CurrentContext"/> of type
/// <see cref="LogicSelectionContext"/>; the toolbar buttons and the
/// detail panel shown are both derived from it.</para>
/// </summary>
/// <remarks>
/// Partial class — behavior lives here, markup in Logic.razor. The split
/// keeps the long <c>@code</c> block out of the markup file (project
/// convention for page components).
/// </remarks>
public partial class Logic
{
}
