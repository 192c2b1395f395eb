/*
 * Gives a units section header a ManageUnits callback, supplied by the parent, and a localizer for
 * the process strings.
 */
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

public partial class UnitsSectionHead
{
    [Parameter] public EventCallback ManageUnits { get; set; }
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;
}
