/*
 * Expands process models into per-unit home navigation entries. For each model with units, every
 * home-visible view and every home-visible screen owned by the model yields one entry per unit.
 * MaterializeAsync loads models and folder filings from the two services, then passes them to the
 * static Build. Build does all the work and uses no service state. Entry ids are hashed from the
 * unit id plus the view or screen id, and stored folder paths are matched to entries by that id.
 */
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using System.Security.Cryptography;
using System.Text;

namespace Lab.Desktop.Application.Services.Process;

public sealed class UnitHomeViewBuilder
{
    private readonly IProcessService processService;
    private readonly IUnitHomeFilingService   filingService;

    public UnitHomeViewBuilder(IProcessService procedures,
        IUnitHomeFilingService filings)
    {
        processService = procedures;
        filingService = filings;
    }
    public async Task<UnitHomeEntries> MaterializeAsync(
        IReadOnlyList<DashboardDefinition>? modelScreens = null,
        CancellationToken cancellationToken = default)
    {
        // Exceptions propagate.
        IReadOnlyList<ProcessModel> models =
            await processService.GetModelsAsync(cancellationToken).
                ConfigureAwait(false);
        IReadOnlyList<UnitHomeFiling> filings = await filingService.GetAllAsync(
            cancellationToken).ConfigureAwait(false);
        return Build(models, modelScreens, filings);
    }
    public static UnitHomeEntries Build(
        IReadOnlyList<ProcessModel> models,
        IReadOnlyList<DashboardDefinition>? modelScreens = null,
        IReadOnlyList<UnitHomeFiling>? filings = null)
    {
        ArgumentNullException.ThrowIfNull(models);
        IReadOnlyList<DashboardDefinition> screens = modelScreens ?? [];
        // Filings become an id-to-folder lookup. A null list gives an empty map, and two filings
        // with the same Id make ToDictionary throw.
        var paths = (filings ?? []).ToDictionary(
            static f => f.Id, static f => f.FolderPath);
        var views = new List<UnitHomeView>();
        var detail = new List<UnitHomeScreen>();
        // One counter runs across all models, views and screens, so entry orders are consecutive
        // from 1000. For example, a first model with two units, one home view and one home screen
        // gets view orders 1000 and 1001 and screen orders 1002 and 1003, and the next model
        // starts at 1004.
        int order = 0;
        foreach (ProcessModel model in models)
        {
            // A model without units exposes nothing at all.
            var units = model.Units.OrderBy(static u => u.Order).ToList();
            if (units.Count == 0)
            {
                continue;
            }
            // These are the model's screens, sorted by name ignoring case. The full list,
            // including screens not shown on home, goes to every view entry.
            var modelScreensList = new List<DashboardDefinition>();
                modelScreensList.AddRange(screens
                    .Where(d => d.ModelId == model.Id).OrderBy(
                        static d => d.Name, StringComparer.OrdinalIgnoreCase));
            IReadOnlyList<DashboardDefinition> ownedScreens =
                [.. modelScreensList];
            foreach (ProcessView view in model.OrderedViews()
                .Where(static view => view.ShowOnHome))
            {
                foreach (Unit unit in units)
                {
                    // The id depends only on the unit and view ids, so every rebuild yields the
                    // same id and finds the folder filed under it again.
                    Guid id = EntryId(unit.Id, view.Id);
                    views.Add(new UnitHomeView(
                        new DashboardDefinition
                        {
                            Id = id,
                            Name = EntryName(model, unit, view.Name),
                            Icon = view.Icon,
                            Order = 1000 + order++,
                            IsMaterialized = true,
                            ShowStatusBarInFullScreen = true,
                            FolderPath = PathOrNull(id, paths)
                        },
                        model, unit, view, ownedScreens));
                }
            }
            // Only owned screens flagged ShowOnHome become detail entries, one per unit. Their
            // orders follow this model's view entries.
            foreach (DashboardDefinition definition in
                ownedScreens.Where(static d => d.ShowOnHome))
            {
                foreach (Unit unit in units)
                {
                    detail.Add(Screen(
                        model, unit, definition, order++, paths));
                }
            }
        }
        return new(views, detail);
    }
    /// <summary>The navigation name of one entry.</summary>
    public static string EntryName(ProcessModel model, Unit unit, string surface)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(surface);
        return $"{model.Name} · {unit.Name} · {surface}";
    }
    /// <summary>The deterministic id of one view entry.</summary>
    public static Guid EntryId(Guid unitId, Guid viewId) =>
        DeterministicGuid($"fentatia-unit-view:{unitId:N}:{viewId:N}");
    /// <summary>The deterministic id of one screen entry.</summary>
    public static Guid ScreenEntryId(Guid unitId, Guid screenId) =>
        DeterministicGuid($"fentatia-unit-screen:{unitId:N}:{screenId:N}");
    /// <summary>
    /// Binds the definition to the unit, then swaps the resolver's fresh random id for the
    /// deterministic ScreenEntryId.
    /// </summary>
    private static UnitHomeScreen Screen(
        ProcessModel model,
        Unit unit,
        DashboardDefinition definition,
        int order,
        IReadOnlyDictionary<Guid, string?> pathById)
    {
        // Detach + bind the {unit} tokens; identity and folder
        // are the screen's own (renaming the model must not orphan
        // them), the name and order this entry's.
        DashboardDefinition resolved = new UnitScreenResolver(
            model, unit).Resolve(definition);
        resolved.Id = ScreenEntryId(unit.Id, definition.Id);
        resolved.Name = EntryName(model, unit, definition.Name);
        resolved.Order = 1000 + order;
        // With ModelId cleared, the bound copy no longer matches the ModelId filter Build uses to
        // pick model-owned screens.
        resolved.ModelId = null;
        // The folder is looked up under the new entry id, not the source screen's id.
        resolved.FolderPath = PathOrNull(resolved.Id, pathById);
        resolved.IsStartup = false;
        resolved.IsMaterialized = true;
        return new(resolved, model, unit, definition);
    }
    /// <summary>
    /// Returns null both for ids with no filing and for filings whose stored path is null.
    /// </summary>
    private static string? PathOrNull(Guid id, IReadOnlyDictionary<Guid, string?> pathById) =>
        pathById.TryGetValue(id, out string? path) ? path : null;
    /// <summary>
    /// MD5 yields the 16 bytes the Guid constructor takes, so equal text always gives an equal
    /// Guid. The distinct prefixes in EntryId and ScreenEntryId keep a view and a screen that share
    /// a Guid apart.
    /// </summary>
    private static Guid DeterministicGuid(string text) =>
        new(MD5.HashData(Encoding.UTF8.GetBytes(text)));
}
