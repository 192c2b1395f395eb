using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages.Charts;

/// <summary>
/// The ideal recipe of one procedure in a chart window of its own. The recipe is drawn from the
/// process models the acquisition service holds.
///
/// A recorded run is the other window's business: RunChartWindow draws one, by its session. The two
/// windows share the frame; the source behind the chart is the whole difference.
/// </summary>
[Authorize(Policy = "ProcessWorkspace")]
[Route("/chart/recipe/{RecipeId:guid}")]
public partial class RecipeChartWindow : ComponentBase
{
    /// <summary>
    /// The chart source exists from construction, so the view can bind it even before the recipe is
    /// found; it is only drawn when no notice is set.
    /// </summary>
    private readonly RecipeProfileChart _profile = new();

    private string? _title;
    private string? _noticeTitle;
    private string? _notice;

    [Parameter]
    public Guid RecipeId { get; set; }

    /// <summary>
    /// Both the route and the sync channel are built from the same id, so windows showing the same
    /// recipe share one channel.
    /// </summary>
    private string SyncChannel => $"/chart/recipe/{RecipeId}";

    [Inject]
    private IStringLocalizer<ProcessStrings> L { get; set; } = default!;

    [Inject]
    private IProcessService Acquisition { get; set; } = default!;

    /// <summary>
    /// A window is reachable directly by its route; a recipe that cannot be found or read is shown
    /// as a notice, and a read fault is logged.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The first model that holds the recipe wins; later models are never searched.
            foreach (var model in await Acquisition.GetModelsAsync())
            {
                var recipe = model.FindRecipe(RecipeId);
                if (recipe is null)
                    continue;

                _title = recipe.Name;
                _profile.SetSource(model, recipe);
                return;
            }

            // Reached only when no model holds the recipe, including when there are no models at
            // all.
            _title = L["RecipeWindow_NotFoundTitle"];
            _noticeTitle = L["RecipeWindow_NotFoundNoticeTitle"];
            _notice = L["RecipeWindow_NotFoundNotice"];
        }
        catch (Exception fault)
        {
            AppLog.For(LogSource.Web, "Detached chart").Error(
                fault,
                "The recipe profile of a detached chart window could not be read.");
            _title = L["RecipeWindow_UnreadableTitle"];
            _noticeTitle = L["RecipeWindow_UnreadableNoticeTitle"];
            _notice = L["RecipeWindow_UnreadableNotice"];
        }
    }
}
