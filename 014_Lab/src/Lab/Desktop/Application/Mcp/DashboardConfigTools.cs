using System.ComponentModel;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.UserAssets;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;
using System.Text.Json;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// Operator-dashboard authoring over MCP: the AI is a third front end over the same
/// <see cref="IDashboardService"/> the View page edits, so a dashboard made here is one the operator
/// sees, runs and may delete. Every change made here is saved immediately.
/// </summary>
/// <remarks>
/// Tools address rows by name rather than inventing ids the operator never sees: dashboards by their
/// display name, components by the id <c>dashboard_list</c> returns. Positions are cell coordinates
/// (<c>0 ≤ x</c>, <c>x + w ≤ Columns</c>); component default sizes and property shapes come from
/// <see cref="ComponentCatalog"/>, which <c>dashboard_list</c> also returns so the AI copies a valid
/// property bag instead of inventing fields the editor would discard.
/// </remarks>
[McpServerToolType]
public sealed class DashboardConfigTools
{
    private readonly IDashboardService _dashboards;
    private readonly ComponentCatalog _catalog;
    private readonly ConfigurationMutationGate? _configurationMutations;
    private readonly ILocalUserService? _users;
    private readonly IUserAssetService? _assets;
    private readonly IProcessService? _procedures;

    /// <summary>Creates the tools. The user service is optional (a server without user management may
    /// omit it; dashboards then take no visibility restriction), and so are the mutation gate, the user
    /// symbol source and the Process models.</summary>
    public DashboardConfigTools(
        IDashboardService dashboards,
        ComponentCatalog catalog,
        ILocalUserService? users = null,
        ConfigurationMutationGate? configurationMutations = null,
        IUserAssetService? assets = null,
        IProcessService? procedures = null)
    {
        _dashboards = dashboards;
        _catalog = catalog;
        _users = users;
        _configurationMutations = configurationMutations;
        _assets = assets;
        _procedures = procedures;
    }

    /// <summary>Every dashboard with its grid and components. Every component carries the id
    /// the component tools address and its property bag, so the AI edits existing components in place
    /// rather than re-sending placements.</summary>
    [McpServerTool(Name = "dashboard_list", ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Lists the operator dashboards: name, the icon name drawn beside it in the View page's Visualization column " +
                 "and the stage title (null = no icon), the folder it is filed under in that column (null = the top level), grid " +
                 "size, startup flag, whether the existing status bar remains visible in full screen, whether the screen stands " +
                 "on the View page, the role names that may see it (empty = everyone; Admin always sees all; names are English " +
                 "wherever the station runs, and a renamed role reads as the administrator typed it) and every component (id, " +
                 "kind, cell position/size, z layer, properties JSON), plus every persisted typed connection network, node, " +
                 "routed segment and manual waypoint. Component ids are the keys for component_upsert/component_delete. " +
                 "Without 'model' this is the station's own list, which never carries a screen a Process model defines; naming " +
                 "a model lists that model's screens instead, the same set the Process workspace shows under it.")]
    public async Task<object> DashboardList(
        [Description("List the screens this Process model defines instead of the station's own dashboards.")]
        string? model = null,
        CancellationToken cancellationToken = default)
    {
        var (all, _, label, error) = await ResolveScopeAsync(model, cancellationToken);
        if (error is not null)
            return error;
        return new
        {
            model = label,
            dashboards = all.Select(d => new
            {
                name = d.Name,
                description = d.Description,
                icon = d.Icon,
                folder = d.FolderPath,
                order = d.Order,
                columns = d.Columns,
                rows = d.Rows,
                isStartup = d.IsStartup,
                showStatusBarInFullScreen = d.ShowStatusBarInFullScreen,
                showOnHome = d.ShowOnHome,
                visibleToRoles = d.VisibleRoleIds
                    .Select(id => _users?.FindRole(id) is { } role ? FactoryRoles.EnglishNameOf(role.Name) : id.ToString())
                    .ToArray(),
                components = d.Components.Select(c => new
                {
                    id = c.Id,
                    kind = c.Kind,
                    x = c.X,
                    y = c.Y,
                    width = c.W,
                    height = c.H,
                    z = c.Z,
                    properties = c.PropertiesJson
                }),
                connectionNetworks = d.ConnectionNetworks.Select(network => new
                {
                    id = network.Id,
                    type = network.ConnectionTypeKey,
                    revision = network.Revision,
                    nodes = network.Nodes.Select(node => new
                    {
                        id = node.Id,
                        kind = node.Kind.ToString(),
                        componentId = node.ComponentId,
                        anchor = node.AnchorId,
                        x = node.X,
                        y = node.Y,
                        name = node.Name,
                        role = node.Role.ToString(),
                        externalDirection = node.Direction.ToString(),
                        // The type each terminal advertises right now, so an AI edit of a Symbol's
                        // configured types can see which accepted connections now mismatch.
                        currentType = node.ConnectionTypeKeySnapshot
                    }),
                    segments = network.Segments.Select(segment => new
                    {
                        id = segment.Id,
                        start = segment.StartNodeId,
                        end = segment.EndNodeId,
                        mode = segment.RouteMode.ToString(),
                        revision = segment.Revision,
                        needsAdjustment = segment.NeedsAdjustment,
                        waypoints = segment.Waypoints
                            .OrderBy(waypoint => waypoint.Order)
                            .Select(waypoint => new
                            {
                                id = waypoint.Id,
                                order = waypoint.Order,
                                x = waypoint.X,
                                y = waypoint.Y
                            })
                    })
                })
            }),
            componentKinds = _catalog.PaletteComponents.Select(d => new
            {
                kind = d.Kind,
                displayName = d.DisplayName,
                category = d.Category,
                defaultWidth = d.DefaultWidth,
                defaultHeight = d.DefaultHeight,
                defaultProperties = d.DefaultPropertiesJson()
            })
        };
    }

    /// <summary>Creates or updates a dashboard by name. New dashboards take whatever is omitted from
    /// the dashboard's own defaults. Changing the grid is validated against the existing components — a
    /// shrink that would orphan one is refused — so the AI resizes deliberately instead of deleting a
    /// panel as a side effect.</summary>
    [McpServerTool(Name = "dashboard_upsert", OpenWorld = false),
     Description("Creates or updates a dashboard by name (partial: omitted parameters keep their value). A grid shrink " +
                 "that would orphan a component is rejected. Setting isStartup moves the single startup flag to this " +
                 "dashboard. showStatusBarInFullScreen controls whether the existing station status bar remains visible " +
                 "in full screen (default true on create). folder files the dashboard under a folder in the View page's " +
                 "Visualization column — at most two levels (\"Furnace\", \"Furnace/Zone 1\"); an empty string files it back at the top level. " +
                 "The folder is navigation only: nothing addresses a dashboard through it, and it exists as long as a " +
                 "dashboard names it. icon marks the dashboard with one icon from the shared library, drawn to the left of " +
                 "its name in the Visualization column and in the stage title; pass the library name the editor's picker " +
                 "shows (\"Alert\", \"Access Time\") and an empty string to clear the mark — an unknown name is refused with the " +
                 "closest ones. visibleToRoles restricts who sees the dashboard to the named roles (empty array = everyone; " +
                 "Admin always sees all and is not listable). The seeded roles are named in English wherever the station runs " +
                 "(\"Not signed in\", \"Viewer\", \"Operator\", \"Maintainer\", \"Developer\"), and a role the administrator renamed " +
                 "is named as he typed it. Naming a model addresses that model's screens instead of the station's own list, " +
                 "which is where showOnHome is decided; a screen created there belongs to the model, exactly like one made on " +
                 "the Process page. Open dashboard pages reflect the change live.")]
    public async Task<object> DashboardUpsert(
        [Description("Dashboard display name (the key).")] string name,
        [Description("Address a screen of this Process model instead of a station dashboard; the name keys it inside that model.")]
        string? model = null,
        [Description("Rename to this display name.")] string? newName = null,
        [Description("Operator notes.")] string? description = null,
        [Description("Icon-library name drawn beside the dashboard's name, e.g. \"Alert\"; \"\" = no icon.")]
        string? icon = null,
        [Description("Folder in the View page's Visualization column, at most two levels (\"Furnace/Zone 1\"); \"\" = top level.")]
        string? folder = null,
        [Description("Grid width in cells (default 24 on create).")] int? columns = null,
        [Description("Grid height in cells (default 12 on create).")] int? rows = null,
        [Description("Make this the startup dashboard.")] bool? isStartup = null,
        [Description("Keep the station status bar visible in full screen (default true on create).")]
        bool? showStatusBarInFullScreen = null,
        [Description("Marks the screen for the View page: every unit of its model gets an entry. " +
                     "Asked of a screen of a model, so pass 'model' with it.")]
        bool? showOnHome = null,
        [Description("Role names that may see this dashboard, in English, e.g. \"Operator\" ([] = everyone).")]
        string[]? visibleToRoles = null,
        CancellationToken cancellationToken = default)
    {
        // A call from outside the gate re-enters this same method through RunSerializedAsync;
        // inside, IsOwnedByCurrentMutation is true, so the second pass runs the body. Without the
        // gate (null) the body runs unserialized.
        if (_configurationMutations is { IsOwnedByCurrentMutation: false })
            return await RunEngineeringMutationAsync(
                () => DashboardUpsert(name, model, newName, description, icon, folder, columns, rows,
                                      isStartup, showStatusBarInFullScreen, showOnHome, visibleToRoles, cancellationToken),
                cancellationToken).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(name))
            return McpToolSupport.Error("Name is required.", "Pass the dashboard's display name.");

        // Validated before the scope is resolved, so a bad path is refused as itself rather than as
        // the model it happened to arrive with.
        string? folderPath = null;
        // TryNormalize fails only on depth; on success folderPath may be null for "" so the
        // dashboard returns to the top level.
        if (folder is not null && !DashboardFolderPath.TryNormalize(folder, out folderPath))
            return McpToolSupport.Error(
                $"'{folder}' is more than {2} folder levels deep.",
                $"Use at most {2} levels, e.g. \"Furnace/Zone 1\", " +
                "or \"\" for the top level.");

        // Resolved before the scope, so a typo in the icon name is reported as itself instead of
        // surfacing later as a grey block with no label.
        FluentIconGlyph? mark = null;
        // Null and whitespace both skip the lookup; at the assignment below a whitespace icon
        // still clears the mark because mark stays null.
        if (!string.IsNullOrWhiteSpace(icon))
        {
            mark = FluentIconCatalog.Find(icon);
            if (mark is null)
            {
                // At most eight suggestions, so a vague name does not flood the error with the
                // whole library.
                var closest = FluentIconCatalog.Search(icon).Take(8).Select(entry => entry.Name).ToArray();
                return McpToolSupport.Error($"'{icon}' is not an icon name.",
                    closest.Length > 0
                        ? $"Close names: {string.Join(", ", closest)}."
                        : "Names read like \"Alert\" or \"Access Time\"; pass \"\" for no icon.");
            }
        }

        List<Guid>? visibleRoleIds = null;
        // Null means "keep the current restriction"; an empty array resolves to an empty list and
        // clears it.
        if (visibleToRoles is not null)
        {
            var resolved = ResolveRoles(visibleToRoles);
            if (resolved is null)
                return RoleError(visibleToRoles);
            visibleRoleIds = resolved;
        }

        // Every validation that needs no stored data runs first, so bad arguments never cost a
        // database read.
        var (all, scopeModelId, scopeModelName, error) = await ResolveScopeAsync(model, cancellationToken);
        if (error is not null)
            return error;

        // The View-page decision is the procedure's own, so it is asked through the model and refused
        // on a station dashboard rather than silently doing nothing.
        if (showOnHome is not null && scopeModelId is null)
            return McpToolSupport.Error(
                "showOnHome is a decision of a screen a model defines.",
                "Pass 'model' with it. A station dashboard is already an entry of the list.");

        // The startup flag decides the page a free user first sees, a decision the station owns: a
        // screen belonging to a model must not move it.
        if (isStartup is true && scopeModelId is not null)
            return McpToolSupport.Error(
                $"A screen of model '{scopeModelName}' cannot be the station's startup screen.",
                "Set isStartup on a station dashboard, or use showOnHome to put this screen on the View page.");

        // FindByName trims again and compares case-insensitively, so "Furnace" and " furnace "
        // address the same row.
        var dashboard = FindByName(all, name.Trim());
        var created = dashboard is null;

        // A rename supplied under a name that is already taken would surface as a generic "save failed"
        // from the database; reporting it here also refuses providing newName on a creation, which would
        // otherwise quietly create a dashboard under the new name despite the rename having been asked for.
        if (newName is not null)
        {
            // With newName on a name that does not exist, this reports not-found instead of
            // creating anything.
            if (created)
                return NotFound(all, name.Trim(), scopeModelName);
            var target = newName.Trim();
            if (target.Length == 0)
                return McpToolSupport.Error("newName cannot be empty.", "Pass the new display name, or omit newName to leave the name as it is.");
            var clash = FindByName(all, target);
            // A clash with the dashboard itself is allowed, so a case-only rename such as
            // "furnace" to "Furnace" passes.
            if (clash is not null && clash.Id != dashboard!.Id)
                return McpToolSupport.Error(
                    scopeModelName is null
                        ? $"A dashboard named '{target}' already exists."
                        : $"Model '{scopeModelName}' already defines a screen named '{target}'.",
                    "Names are the key this tool addresses rows by, so pick one that is free.");
        }

        // A new dashboard is appended after the scope's highest order; with four dashboards
        // ordered 0..3 it gets 4, and an empty scope starts at 0.
        dashboard ??= new DashboardDefinition
        {
            Name = name.Trim(),
            ModelId = scopeModelId,
            Order = all.Count == 0 ? 0 : all.Max(d => d.Order) + 1
        };

        if (newName is not null)
            dashboard.Name = newName.Trim();
        if (description is not null)
            dashboard.Description = description;
        // An empty string reaches here with mark null, which clears the icon.
        if (icon is not null)
            dashboard.Icon = mark?.Name;
        if (folder is not null)
            dashboard.FolderPath = folderPath;

        // Omitted sizes fall back to the current grid, which for a new dashboard is the
        // definition's own default.
        var newColumns = columns ?? dashboard.Columns;
        var newRows = rows ?? dashboard.Rows;
        // Checked after the fields above are set but before any save, so a refused call leaves
        // nothing persisted; a new dashboard object is simply dropped.
        if (newColumns < 1 || newRows < 1)
            return McpToolSupport.Error("Grid must be at least 1×1.", "Pass positive columns/rows.");

        // Refuse a shrink that would strand a component outside the grid, naming the first culprit.
        var orphan = dashboard.Components.FirstOrDefault(
            component => !DashboardLayout.CanPresent(component, newColumns, newRows));
        if (orphan is not null)
            return McpToolSupport.Error(
                $"Shrinking to {newColumns}×{newRows} would orphan the {orphan.Kind} at ({orphan.X},{orphan.Y}) {orphan.W}×{orphan.H}.",
                "Move or shrink the component first, or keep the grid large enough.");

        dashboard.Columns = newColumns;
        dashboard.Rows = newRows;
        if (isStartup is true)
            dashboard.IsStartup = true;
        else if (isStartup is false)
            dashboard.IsStartup = false;
        if (showStatusBarInFullScreen is not null)
            dashboard.ShowStatusBarInFullScreen = showStatusBarInFullScreen.Value;
        if (showOnHome is not null)
            dashboard.ShowOnHome = showOnHome.Value;

        // Omitted keeps the current restriction; an empty array clears it (the array cannot say
        // “nobody”).
        if (visibleRoleIds is not null)
            dashboard.VisibleRoleIds = visibleRoleIds;

        // This dashboard is saved before the others lose the flag; if a later save fails, two
        // startup dashboards can exist until the next call.
        await _dashboards.SaveDashboardAsync(dashboard, cancellationToken);

        // Two startup dashboards would make the startup choice depend on retrieval order, so the flag
        // moves to this dashboard instead of being added to it.
        if (isStartup is true)
            foreach (var other in all.Where(d => d.IsStartup && d.Id != dashboard.Id))
            {
                other.IsStartup = false;
                await _dashboards.SaveDashboardAsync(other, cancellationToken);
            }
        // The log template appends "(model {Model})" when a model name is given, so the journal
        // tells station and model edits apart.
        JournalChange(scopeModelName, "MCP dashboard_upsert: dashboard {Dashboard} {Outcome:l}",
            dashboard.Name, created ? "created" : "updated");
        return new
        {
            succeeded = true,
            created,
            name = dashboard.Name,
            model = scopeModelName,
            icon = dashboard.Icon,
            folder = dashboard.FolderPath,
            columns = dashboard.Columns,
            rows = dashboard.Rows,
            showStatusBarInFullScreen = dashboard.ShowStatusBarInFullScreen,
            showOnHome = dashboard.ShowOnHome
        };
    }

    /// <summary>Deletes a dashboard and its components.</summary>
    [McpServerTool(Name = "dashboard_delete", Destructive = true, OpenWorld = false),
     Description("Deletes a dashboard (and its components) by name. Naming a model deletes a screen of " +
                 "that model instead, the one addressed by the same name in dashboard_list.")]
    public async Task<object> DashboardDelete(
        [Description("Dashboard display name.")] string name,
        [Description("Delete a screen of this Process model instead of a station dashboard.")]
        string? model = null,
        CancellationToken cancellationToken = default)
    {
        if (_configurationMutations is { IsOwnedByCurrentMutation: false })
            return await RunEngineeringMutationAsync(
                () => DashboardDelete(name, model, cancellationToken),
                cancellationToken).ConfigureAwait(false);

        var (all, _, modelName, error) = await ResolveScopeAsync(model, cancellationToken);
        if (error is not null)
            return error;
        // Lookup is case-insensitive and trimmed; the journal records the stored name, not the one
        // the caller typed.
        var dashboard = FindByName(all, name);
        if (dashboard is null)
            return NotFound(all, name, modelName);

        // The components go with the dashboard; this tool does no separate per-component delete.
        await _dashboards.DeleteDashboardAsync(dashboard.Id, cancellationToken);
        JournalChange(modelName, "MCP dashboard_delete: dashboard {Dashboard} deleted", dashboard.Name);
        return new { succeeded = true, name = dashboard.Name, model = modelName };
    }

    /// <summary>Adds a component to a dashboard, or replaces one of its components by id, with
    /// partial-update semantics: a new component takes the kind's default size at the first free cell;
    /// an existing one keeps the fields it was not told about.</summary>
    [McpServerTool(Name = "component_upsert", OpenWorld = false),
     Description("Adds a component to a dashboard (kind required; placed at the first free cell — or over the origin when " +
                 "none is free — with the kind's default size unless x/y/w/h given) or updates one by id (partial; kind " +
                 "immutable). Placement must lie inside the grid; components may overlap, with the z layer deciding who " +
                 "renders on top (higher = front; new components land on top). propertiesJson is the kind's typed bag; " +
                 "dashboard_list returns each kind's defaults to copy from. Naming a model addresses that model's " +
                 "screens instead of the station's own list, so a screen created there can be laid out here.")]
    public async Task<object> ComponentUpsert(
        [Description("Owning dashboard's display name.")] string dashboard,
        [Description("Address a screen of this Process model instead of a station dashboard; the dashboard name keys it inside that model.")]
        string? model = null,
        [Description("Catalog kind (create only), e.g. Value, LineChart, Led, Frame.")] string? kind = null,
        [Description("Component id (update only), from dashboard_list.")] Guid? componentId = null,
        [Description("Leftmost cell, 0-based.")] int? x = null,
        [Description("Topmost cell, 0-based.")] int? y = null,
        [Description("Width in cells.")] int? w = null,
        [Description("Height in cells.")] int? h = null,
        [Description("Layer order: higher renders on top of overlapping components.")] int? z = null,
        [Description("The kind's property bag as JSON.")] string? propertiesJson = null,
        CancellationToken cancellationToken = default)
    {
        if (_configurationMutations is { IsOwnedByCurrentMutation: false })
            return await RunEngineeringMutationAsync(
                () => ComponentUpsert(dashboard, model, kind, componentId, x, y, w, h, z, propertiesJson, cancellationToken),
                cancellationToken).ConfigureAwait(false);

        var (all, _, modelName, error) = await ResolveScopeAsync(model, cancellationToken);
        if (error is not null)
            return error;
        var target = FindByName(all, dashboard);
        if (target is null)
            return NotFound(all, dashboard, modelName);

        // Reject junk before any mutation: a half-applied edit (component added at (0,0) while its
        // properties failed validation below) would leave the dashboard mutated on a refused call.
        if (propertiesJson is not null && !IsJsonObject(propertiesJson))
            return McpToolSupport.Error(
                "propertiesJson is not a JSON object.",
                "Pass the kind's property bag as JSON — dashboard_list shows each kind's defaults.");

        DashboardComponent component;
        if (componentId is { } id)
        {
            var existing = target.Components.FirstOrDefault(c => c.Id == id);
            if (existing is null)
                return McpToolSupport.Error(
                    $"Dashboard '{target.Name}' has no component {id}.",
                    "dashboard_list returns the component ids.");
            component = existing;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(kind))
                return McpToolSupport.Error(
                    "Pass kind to add a component, or componentId to update one.",
                    PaletteKindsHint());
            var descriptor = _catalog.Find(kind.Trim());
            if (descriptor is null)
                return McpToolSupport.Error($"'{kind}' is not a registered component kind.", PaletteKindsHint());
            // Kinds hidden from the palette stay reachable by id for updates; only creation is
            // refused.
            if (!descriptor.ShowInPalette)
                return McpToolSupport.Error(
                    $"'{kind}' is hosted on a Process panel, not added to a free dashboard.",
                    "dashboard_list.componentKinds lists the kinds a dashboard may add.");

            var width = w ?? descriptor.DefaultWidth;
            var height = h ?? descriptor.DefaultHeight;
            var occupied = target.Components.Select(Bounds).ToList();
            // Both x and y are needed to place explicitly; giving only one falls back to automatic
            // placement and the lone value is then applied below.
            var cell = x is not null && y is not null
                ? new CellRect(x.Value, y.Value, width, height)
                : DashboardLayout.FindPlacement(width, height, occupied, target.Columns, target.Rows);
            component = _catalog.CreateComponent(descriptor, cell);
            component.DashboardId = target.Id;
            // A new component lands one layer above the current top; on an empty dashboard it
            // starts at 0.
            component.Z = target.Components.Count == 0 ? 0 : target.Components.Max(c => c.Z) + 1;
            target.Components.Add(component);
        }

        // Explicit coordinates override whatever the create path chose, so a new component is
        // checked with the same rule as an update.
        var candidate = new CellRect(
            x ?? component.X,
            y ?? component.Y,
            w ?? component.W,
            h ?? component.H);
        if (!DashboardLayout.CanPlace(candidate, target.Columns, target.Rows))
        {
            // A new component was added to the in-memory list above; removing it keeps the shared
            // definition unchanged on refusal. An update is not rolled back here because nothing
            // was assigned yet.
            if (componentId is null)
                target.Components.Remove(component);
            return McpToolSupport.Error(
                $"({candidate.X},{candidate.Y}) {candidate.W}×{candidate.H} does not lie inside '{target.Name}' ({target.Columns}×{target.Rows}).",
                "Keep the component fully inside the grid, or resize the grid first.");
        }
        component.X = candidate.X;
        component.Y = candidate.Y;
        component.W = candidate.W;
        component.H = candidate.H;
        // An explicit z replaces the create-time top layer, so a new component can be placed
        // behind others.
        if (z is { } layer)
            component.Z = layer;
        if (propertiesJson is not null)
            component.PropertiesJson = propertiesJson;

        // The save precedes reconciliation, so a reconciliation failure leaves the component edit
        // persisted.
        await _dashboards.SaveDashboardAsync(target, cancellationToken);
        JournalChange(modelName, componentId is null
            ? "MCP component_upsert: {Kind:l} added to dashboard {Dashboard}"
            : "MCP component_upsert: {Kind:l} updated on dashboard {Dashboard}",
            component.Kind, target.Name);

        // A terminal's advertised type is derived from the catalog symbol, never persisted, so editing
        // a Symbol's properties can leave the persisted networks carrying a type the terminal no longer
        // advertises. The touched networks are reconciled in the same call, so dashboard_list never
        // reports a network whose endpoint types no longer agree.
        var reconciled = 0;
        // Only a properties change on a Symbol can alter the type its terminals advertise, so
        // moves and resizes skip reconciliation.
        if (propertiesJson is not null && string.Equals(component.Kind, "Symbol", StringComparison.Ordinal))
        {
            try
            {
                reconciled = await ReconcileSymbolConnectionsAsync(target, component.Id, cancellationToken);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                // The component is saved; only the dependent connection repair failed. Reporting that
                // as such keeps the AI from believing the whole call failed and retrying the write.
                return McpToolSupport.Error(
                    $"The component was saved, but its connection networks were not updated: {ex.Message}",
                    "Call dashboard_list and repeat the component_upsert against the current dashboard.");
            }
        }

        return new
        {
            succeeded = true,
            dashboard = target.Name,
            id = component.Id,
            kind = component.Kind,
            x = component.X,
            y = component.Y,
            w = component.W,
            h = component.H,
            z = component.Z,
            reconciledConnections = reconciled
        };
    }

    /// <summary>Removes a component from a dashboard.</summary>
    [McpServerTool(Name = "component_delete", Destructive = true, OpenWorld = false),
     Description("Removes a component from a dashboard by id (from dashboard_list). Naming a model addresses " +
                 "that model's screens instead of the station's own list.")]
    public async Task<object> ComponentDelete(
        [Description("Owning dashboard's display name.")] string dashboard,
        [Description("Component id.")] Guid componentId,
        [Description("Address a screen of this Process model instead of a station dashboard; the dashboard name keys it inside that model.")]
        string? model = null,
        CancellationToken cancellationToken = default)
    {
        if (_configurationMutations is { IsOwnedByCurrentMutation: false })
            return await RunEngineeringMutationAsync(
                () => ComponentDelete(dashboard, componentId, model, cancellationToken),
                cancellationToken).ConfigureAwait(false);

        var (all, _, modelName, error) = await ResolveScopeAsync(model, cancellationToken);
        if (error is not null)
            return error;
        var target = FindByName(all, dashboard);
        if (target is null)
            return NotFound(all, dashboard, modelName);
        var component = target.Components.FirstOrDefault(c => c.Id == componentId);
        if (component is null)
            return McpToolSupport.Error(
                $"Dashboard '{target.Name}' has no component {componentId}.",
                "dashboard_list returns the component ids.");

        // Record the deleted kind only if the delete actually landed — otherwise a refused delete
        // ("already removed") would append a misleading entry to the durable change journal.
        if (!await _dashboards.DeleteDashboardComponentAsync(target, componentId, cancellationToken))
            return McpToolSupport.Error(
                $"Dashboard '{target.Name}' no longer has component {componentId}.",
                "Call dashboard_list and retry with a current component id.");

        JournalChange(modelName, "MCP component_delete: {Kind:l} removed from dashboard {Dashboard}",
            component.Kind, target.Name);
        return new { succeeded = true, dashboard = target.Name, kind = component.Kind };
    }

    /// <summary>Connects two Symbol terminals with a new connection network — the same terminal→terminal
    /// link the canvas editor draws — so the AI authors connections without the mouse. The terminal,
    /// anchor, position, flow role and external direction are all resolved from the catalog symbol
    /// (<see cref="SymbolTerminalResolver"/>), and the two ends resolve through one
    /// <see cref="DashboardConnectionNetworkGraph.CreateTerminalConnection"/>, whose differing-types
    /// rule is therefore enforced here as well.</summary>
    [McpServerTool(Name = "connection_upsert", OpenWorld = false),
     Description("Connects two Symbol terminals with a typed connection network — the same terminal→terminal link the " +
                 "canvas editor draws. Each endpoint is a Symbol component id plus one of its declared " +
                 "anchor ids (dashboard_list returns the components; the anchor vocabulary is " +
                 "top-left, top-25, top-50 … right-50 … bottom-50 … left-25). The connection type, flow role " +
                 "and external direction are resolved from the symbol catalog exactly as the editor resolves " +
                 "them, so an omitted firstType/secondType adopts each terminal's fixed or configured type. " +
                 "When the two ends do not resolve to the same catalog type the call fails unless " +
                 "allowUndefined is set, which records an explicit undefined connection. " +
                 "An anchor already carrying a connection is rejected. Node coordinates are grid-cell " +
                 "fallbacks; the canvas re-measures the live anchors on render. Returns the new network id and " +
                 "its revision for a later connection_delete. Naming a model addresses that model's screens " +
                 "instead of the station's own list.")]
    public async Task<object> ConnectionUpsert(
        [Description("Owning dashboard's display name.")] string dashboard,
        [Description("First endpoint's Symbol component id, from dashboard_list.")] Guid firstComponentId,
        [Description("First endpoint's terminal anchor id, e.g. right-50.")] string firstAnchorId,
        [Description("Second endpoint's Symbol component id, from dashboard_list.")] Guid secondComponentId,
        [Description("Second endpoint's terminal anchor id, e.g. left-50.")] string secondAnchorId,
        [Description("Address a screen of this Process model instead of a station dashboard; the dashboard " +
                     "name keys it inside that model.")]
        string? model = null,
        [Description("Override the first terminal's type with a catalog key (liquid, gas, air-duct, " +
                     "electrical, signal, network, material, mechanical-shaft); omit to use the terminal's " +
                     "declared type.")]
        string? firstType = null,
        [Description("Override the second terminal's type with a catalog key; omit to use the terminal's " +
                     "declared type.")]
        string? secondType = null,
        [Description("Record an undefined connection when the two ends resolve to different types " +
                     "(default false).")]
        bool allowUndefined = false,
        CancellationToken cancellationToken = default)
    {
        if (_configurationMutations is { IsOwnedByCurrentMutation: false })
            return await RunEngineeringMutationAsync(
                () => ConnectionUpsert(dashboard, firstComponentId, firstAnchorId, secondComponentId,
                    secondAnchorId, model, firstType, secondType, allowUndefined, cancellationToken),
                cancellationToken).ConfigureAwait(false);

        var (all, _, modelName, error) = await ResolveScopeAsync(model, cancellationToken);
        if (error is not null)
            return error;
        var target = FindByName(all, dashboard);
        if (target is null)
            return NotFound(all, dashboard, modelName);

        var (first, firstResolveError) = await ResolveTerminalAsync(target, firstComponentId,
            firstAnchorId, firstType, cancellationToken);
        if (firstResolveError is not null)
            return firstResolveError;
        var (second, secondResolveError) = await ResolveTerminalAsync(target, secondComponentId,
            secondAnchorId, secondType, cancellationToken);
        if (secondResolveError is not null)
            return secondResolveError;

        // The editor's occupancy rule, surfaced as its own message: the generic graph error for an
        // already-wired anchor would read as a type mismatch, which sends the AI down the wrong path.
        if (DashboardConnectionNetworkGraph.TerminalIsOccupied(target.ConnectionNetworks, firstComponentId, first!.AnchorId))
            return OccupiedError(first.AnchorId);
        if (DashboardConnectionNetworkGraph.TerminalIsOccupied(target.ConnectionNetworks, secondComponentId, second!.AnchorId))
            return OccupiedError(second.AnchorId);

        DashboardConnectionNetwork network;
        try
        {
            network = DashboardConnectionNetworkGraph.CreateTerminalConnection(
                target.Id,
                first.ComponentId, first.AnchorId, first.X, first.Y, first.Role, first.Direction, first.Type,
                second.ComponentId, second.AnchorId, second.X, second.Y, second.Role, second.Direction, second.Type,
                allowUndefined);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return McpToolSupport.Error(ex.Message, "Pass firstType/secondType that match, or set allowUndefined to record an undefined connection.");
        }

        IReadOnlyList<DashboardConnectionNetwork> savedNetworks;
        try
        {
            // A new network goes in as an upsert with no removals; the service may return a stored
            // copy with its own id and revision.
            savedNetworks = await _dashboards.SaveConnectionNetworksAsync(
                target, [network], [], cancellationToken);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return McpToolSupport.Error(ex.Message, "Call dashboard_list and retry against the current dashboard.");
        }

        // Falls back to the in-memory network when the service returns none, so the reply still
        // names an id and type.
        var saved = savedNetworks.FirstOrDefault() ?? network;
        JournalChange(modelName, "MCP connection_upsert: {FirstAnchor:l} connected to {SecondAnchor:l} ({Type:l}) on dashboard {Dashboard}",
            first.AnchorId, second.AnchorId, saved.ConnectionTypeKey ?? "undefined", target.Name);
        return new
        {
            succeeded = true,
            dashboard = target.Name,
            networkId = saved.Id,
            type = saved.ConnectionTypeKey,
            revision = saved.Revision
        };
    }

    /// <summary>Removes one connection network by id. The caller supplies the revision it read from
    /// <c>dashboard_list</c>, so a removal aimed at a network that changed underneath it is rejected
    /// rather than clobbering the newer edit.</summary>
    [McpServerTool(Name = "connection_delete", Destructive = true, OpenWorld = false),
     Description("Removes one connection network from a dashboard by id. networkId and expectedRevision both come from " +
                 "dashboard_list (each network reports its current revision); the removal only applies while that " +
                 "revision still matches, so a stale delete is rejected instead of clobbering a newer edit. " +
                 "Naming a model addresses that model's screens instead of the station's own list.")]
    public async Task<object> ConnectionDelete(
        [Description("Owning dashboard's display name.")] string dashboard,
        [Description("Connection network id, from dashboard_list.")] Guid networkId,
        [Description("The network's current revision, from dashboard_list.")] long expectedRevision,
        [Description("Address a screen of this Process model instead of a station dashboard; the dashboard name keys it inside that model.")]
        string? model = null,
        CancellationToken cancellationToken = default)
    {
        if (_configurationMutations is { IsOwnedByCurrentMutation: false })
            return await RunEngineeringMutationAsync(
                () => ConnectionDelete(dashboard, networkId, expectedRevision, model, cancellationToken),
                cancellationToken).ConfigureAwait(false);

        var (all, _, modelName, error) = await ResolveScopeAsync(model, cancellationToken);
        if (error is not null)
            return error;
        var target = FindByName(all, dashboard);
        if (target is null)
            return NotFound(all, dashboard, modelName);

        try
        {
            // The revision check happens in the service; a mismatch surfaces as one of the caught
            // exceptions, not as a false return.
            await _dashboards.SaveConnectionNetworksAsync(
                target, [], [new DashboardConnectionNetworkRemoval(networkId, expectedRevision)], cancellationToken);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return McpToolSupport.Error(ex.Message, "Call dashboard_list for the current networks and revisions, then retry.");
        }

        // Logged with the id only: the network is gone and this call never loaded it.
        JournalChange(modelName, "MCP connection_delete: network {NetworkId} removed from dashboard {Dashboard}",
            networkId, target.Name);
        return new { succeeded = true, dashboard = target.Name, networkId };
    }

    private async Task<object> RunEngineeringMutationAsync(
        Func<Task<object>> mutation,
        CancellationToken cancellationToken)
    {
        try
        {
            // The gate is non-null here: callers only reach this after matching it with
            // IsOwnedByCurrentMutation false.
            return await _configurationMutations!.RunSerializedAsync(mutation, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (EngineeringLockedException ex)
        {
            return McpToolSupport.Error(ex.Message,
                "Finish every active Unit run, then retry the dashboard change.");
        }
    }

    /// <summary>Records a dashboard change in the change journal, tagged with the model it belongs to
    /// when it belongs to one.</summary>
    private static void JournalChange(string? model, string template, params object[] values)
    {
        // Serilog-style templates bind values by position, so the model goes last to match the
        // appended placeholder.
        if (model is null)
        {
            AppLog.For(LogSource.Agent).Information(template, values);
            return;
        }
        // For two values ["Led", "Panel"] this builds ["Led", "Panel", model] for a
        // three-placeholder template.
        var modelled = new object[values.Length + 1];
        Array.Copy(values, modelled, values.Length);
        modelled[values.Length] = model;
        AppLog.For(LogSource.Agent).Information(template + " (model {Model})", modelled);
    }

    /// <summary>Resolves one endpoint of a new connection: the component's own bounds, the terminal's
    /// place on that box, and the role and external direction the catalog symbol declares after the
    /// component's own rotation and flip properties.</summary>
    private async Task<(ResolvedTerminal?, object?)> ResolveTerminalAsync(
        DashboardDefinition dashboard,
        Guid componentId,
        string anchorId,
        string? explicitType,
        CancellationToken cancellationToken)
    {
        var component = dashboard.Components.FirstOrDefault(c => c.Id == componentId);
        if (component is null)
            return (null, McpToolSupport.Error(
                $"Dashboard '{dashboard.Name}' has no component {componentId}.",
                "dashboard_list returns the component ids."));
        if (!string.Equals(component.Kind, "Symbol", StringComparison.Ordinal))
            return (null, McpToolSupport.Error(
                $"Component {componentId} is a {component.Kind}, not a Symbol — only Symbols carry connection terminals.",
                "Connect two Symbol components; other kinds have no terminals."));
        // Checked before the symbol lookup so an unknown override is reported even for a symbol
        // that would also fail.
        if (explicitType is not null && ConnectionTypeCatalog.Find(explicitType) is null)
            return (null, McpToolSupport.Error(
                $"'{explicitType}' is not a connection type.",
                $"Valid types: {string.Join(", ", ConnectionTypeCatalog.All.Select(type => type.Key))}."));

        var properties = ComponentCatalog.Deserialize<SymbolProperties>(component.PropertiesJson);
        var shape = await ResolveSymbolAsync(properties.Reference, cancellationToken);
        if (shape is null)
            return (null, McpToolSupport.Error(
                $"The symbol '{properties.Reference}' referenced by component {componentId} is unavailable.",
                "Point the component at a system or user symbol before connecting it."));

        var terminal = SymbolTerminalResolver.FindTerminal(shape.Terminals, anchorId);
        if (terminal is null)
            return (null, McpToolSupport.Error(
                $"Symbol '{properties.Reference}' has no terminal at anchor '{anchorId}'.",
                shape.Terminals.Count == 0
                    ? "This symbol declares no connection terminals."
                    : $"Declared terminals: {string.Join(", ", shape.Terminals.Select(candidate => candidate.AnchorId))}."));

        // The anchor position is a fraction of the box: on a component at (4,2) sized 6×3, an
        // anchor at (1, 0.5) gives node (10, 3.5).
        var anchorPosition = SymbolAnchorCatalog.Find(terminal.AnchorId);
        var role = SymbolTerminalResolver.ResolveRole(terminal.Role);
        // Direction depends on rotation and flip, so the same terminal can point another way on a
        // turned symbol.
        var direction = SymbolTerminalResolver.ResolveDirection(
            terminal, properties.RotationDegrees, properties.FlipHorizontal, properties.FlipVertical);
        // An explicit type wins outright; otherwise the symbol's fixed or configured type applies,
        // which may be null.
        var type = explicitType ?? SymbolTerminalResolver.ResolveType(
            terminal, shape.TypeConfigurations, properties.TypeSelections);
        return (new ResolvedTerminal(
            componentId,
            terminal.AnchorId,
            X: component.X + anchorPosition.X * component.W,
            Y: component.Y + anchorPosition.Y * component.H,
            role,
            direction,
            type), null);
    }

    private static object OccupiedError(string anchorId) =>
        McpToolSupport.Error(
            $"Anchor '{anchorId}' is already connected.",
            "Pick a free terminal, or connection_delete the network occupying it first.");

    /// <summary>A catalog symbol's terminals and type configurations, whichever source it comes from.
    /// System and user symbols are told apart by their reference, so an unknown key never falls
    /// through to an asset lookup.</summary>
    private async Task<SymbolShape?> ResolveSymbolAsync(string reference, CancellationToken cancellationToken)
    {
        // System symbols are tried first; a reference that parses neither way yields null instead
        // of an asset lookup.
        var system = SystemSymbolCatalog.Resolve(reference);
        if (system is not null)
            return new SymbolShape(system.Terminals, system.TypeConfigurations);

        // Without an asset service user symbols cannot resolve, and their connections are refused
        // as unavailable.
        if (!SymbolReference.TryParseUser(reference, out var id) || _assets is null)
            return null;
        // Every asset is read for each lookup; the Kind filter keeps a non-symbol asset with a
        // matching id from being parsed as one.
        var asset = (await _assets.GetAllAsync(cancellationToken))
            .FirstOrDefault(item => item.Id == id && item.Kind == UserAssetKind.Symbol);
        if (asset is null)
            return null;
        var definition = SymbolAssetDefinition.Parse(asset.Value);
        return new SymbolShape(definition.Terminals, definition.TypeConfigurations);
    }

    /// <summary>
    /// Refreshes the advertised type of every connection network touching a Symbol whose properties
    /// just changed, and saves the repaired networks.
    /// </summary>
    /// <remarks>
    /// Every Symbol terminating one of the touched networks is resolved from its current properties; a
    /// terminal the symbol no longer declares keeps the type it was stored with. Only networks whose
    /// types actually moved are saved.
    /// </remarks>
    private async Task<int> ReconcileSymbolConnectionsAsync(
        DashboardDefinition dashboard, Guid componentId, CancellationToken cancellationToken)
    {
        // Only networks touching the edited component are candidates, but every Symbol on those
        // networks is re-resolved below.
        var networks = dashboard.ConnectionNetworks
            .Where(network => network.Nodes.Any(
                node => IsBoundTerminalNode(node) && node.ComponentId == componentId))
            .ToList();
        if (networks.Count == 0)
            return 0;

        var symbols = new Dictionary<Guid, (SymbolShape Shape, SymbolProperties Properties)>();
        foreach (var symbolId in networks.SelectMany(network => network.Nodes)
            .Where(IsBoundTerminalNode)
            .Select(node => node.ComponentId!.Value)
            .Distinct())
        {
            var component = dashboard.Components.FirstOrDefault(candidate => candidate.Id == symbolId);
            // A vanished or non-Symbol component is left out of the map, so its terminals keep
            // their stored types.
            if (component is null || !string.Equals(component.Kind, "Symbol", StringComparison.Ordinal))
                continue;
            var properties = ComponentCatalog.Deserialize<SymbolProperties>(component.PropertiesJson);
            var shape = await ResolveSymbolAsync(properties.Reference, cancellationToken);
            if (shape is not null)
                symbols[symbolId] = (shape, properties);
        }

        var upserts = new List<DashboardConnectionNetwork>();
        foreach (var network in networks)
        {
            // Stored types keyed by component and anchor; duplicate nodes on one terminal collapse
            // to the first one's type.
            var saved = network.Nodes
                .Where(IsBoundTerminalNode)
                .GroupBy(node => (node.ComponentId!.Value, node.AnchorId))
                .ToDictionary(group => group.Key, group => group.First().ConnectionTypeKeySnapshot);
            var reconciled = DashboardConnectionNetworkGraph.ReconcileTerminalTypes(
                network,
                (id, anchorId) => symbols.TryGetValue(id, out var resolved)
                    && SymbolTerminalResolver.FindTerminal(resolved.Shape.Terminals, anchorId) is { } terminal
                    ? SymbolTerminalResolver.ResolveType(
                        terminal, resolved.Shape.TypeConfigurations, resolved.Properties.TypeSelections)
                    : saved.GetValueOrDefault((id, anchorId)));
            // Unchanged networks are not saved, so their revisions do not move and a caller's held
            // revision stays valid.
            if (TypesMoved(network, reconciled))
                upserts.Add(reconciled);
        }

        // No save at all when nothing moved.
        if (upserts.Count == 0)
            return 0;

        await _dashboards.SaveConnectionNetworksAsync(dashboard, upserts, [], cancellationToken);
        return upserts.Count;
    }

    /// <summary>Whether a reconciled network advertises a different type anywhere — its own alias or any
    /// terminal snapshot — than the stored one.</summary>
    private static bool TypesMoved(DashboardConnectionNetwork before, DashboardConnectionNetwork after)
    {
        // The network's own type is compared first; any difference is enough.
        if (!string.Equals(before.ConnectionTypeKey, after.ConnectionTypeKey, StringComparison.Ordinal))
            return true;
        var types = before.Nodes.ToDictionary(
            node => node.Id, node => node.ConnectionTypeKeySnapshot);
        // A node missing from the original counts as moved, so added or replaced nodes are saved.
        return after.Nodes.Any(node =>
            !types.TryGetValue(node.Id, out var current)
            || !string.Equals(current, node.ConnectionTypeKeySnapshot, StringComparison.Ordinal));
    }

    /// <summary>
    /// Only terminal nodes bound to a component anchor count; junctions and free nodes carry no
    /// symbol type.
    /// </summary>
    internal static bool IsBoundTerminalNode(DashboardConnectionNode node) =>
        node.Kind == DashboardConnectionNodeKind.Terminal
        && node.ComponentId.HasValue
        && node.AnchorId is not null;

    /// <summary>The fields a catalog symbol contributes to a connection, after its own rotation and
    /// flip properties: the anchor and a cell-space position on its component.</summary>
    private sealed record ResolvedTerminal(
        Guid ComponentId,
        string AnchorId,
        double X,
        double Y,
        DashboardConnectionRole Role,
        DashboardConnectionDirection Direction,
        string? Type);

    private sealed record SymbolShape(
        IReadOnlyList<SymbolTerminalDefinition> Terminals,
        IReadOnlyList<SymbolTypeConfigurationDefinition> TypeConfigurations);

    /// <summary>Resolves the role names of <c>visibleToRoles</c> to role ids. An empty array means
    /// everyone, because the array cannot say "nobody".</summary>
    /// <returns>The requested roles in order, or <c>null</c> when any name does not resolve to a
    /// selectable role. Admin is deliberately unresolvable: it sees every dashboard already, so naming
    /// it is almost certainly a mistake better reported than quietly ignored.</returns>
    private List<Guid>? ResolveRoles(string[] names)
    {
        // Without a user service only the empty array resolves, leaving dashboards unrestricted;
        // any named role is refused.
        if (_users is null)
            return names.Length == 0 ? [] : null;

        var roles = new List<Guid>(names.Length);
        foreach (var name in names)
        {
            // AnswersTo matches the typed name against the stored one, so the English name of a
            // seeded role finds it wherever the station runs.
            var role = _users.Roles.FirstOrDefault(r => FactoryRoles.AnswersTo(r.Name, name));
            // Unknown, or Admin (not listable: it sees every dashboard already).
            if (role is null || role.Kind == LocalRoleKind.Admin)
                return null;
            roles.Add(role.Id);
        }
        return roles;
    }

    private object RoleError(string[] requested)
    {
        // The hint lists the same non-Admin roles ResolveRoles accepts, in English names.
        var valid = _users?.Roles
            .Where(r => r.Kind != LocalRoleKind.Admin)
            .Select(r => FactoryRoles.EnglishNameOf(r.Name)) ?? [];
        return McpToolSupport.Error(
            $"Could not resolve every role in [{string.Join(", ", requested)}].",
            $"Valid roles: {string.Join(", ", valid)}. Admin is not listable — it always sees every dashboard.");
    }

    /// <summary>The station's own dashboards, without the screens a Process model defines.</summary>
    private async Task<IReadOnlyList<DashboardDefinition>> StationDashboardsAsync(CancellationToken cancellationToken)
    {
        var all = new List<DashboardDefinition>();
        // Model screens are filtered out, so a station-scope name never addresses a screen a model
        // owns.
        all.AddRange((await _dashboards.GetDashboardsAsync(cancellationToken)).Where(d => !d.IsModelScreen));
        return all;
    }

    /// <summary>Reads the dashboard pool a call may name: the station's own screens, or the screens one
    /// Process model defines, ordered by name. On a refusal the fourth value carries the error a tool
    /// returns as-is.</summary>
    private async Task<(IReadOnlyList<DashboardDefinition> All, Guid? ModelId, string? ModelName, object? Error)> ResolveScopeAsync(
        string? model, CancellationToken cancellationToken)
    {
        var none = Array.Empty<DashboardDefinition>();
        // Whitespace counts as no model, so "" addresses the station list.
        if (string.IsNullOrWhiteSpace(model))
        {
            return (await StationDashboardsAsync(cancellationToken), null, null, null);
        }

        if (_procedures is null)
            return (none, null, null, McpToolSupport.Error(
                "This station serves no Process models.",
                "Omit 'model' to address the station's own dashboards."));
        // On failure TryFindModel supplies the error object returned as-is.
        if (!ProcessMcpSupport.TryFindModel(await _procedures.GetModelsAsync(cancellationToken).ConfigureAwait(false), model, out var target, out var failure))
            return (none, null, null, failure);

        var procedure = target!;
        // Ordered by name so dashboard_list and NotFound hints read in a stable order.
        var all = (await _dashboards.GetDashboardsAsync(cancellationToken))
            .Where(dashboard => dashboard.ModelId == procedure.Id)
            .OrderBy(dashboard => dashboard.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return (all, procedure.Id, procedure.Name, null);
    }

    private static DashboardDefinition? FindByName(IReadOnlyList<DashboardDefinition> all, string name) =>
        all.FirstOrDefault(d => string.Equals(d.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static object NotFound(IReadOnlyList<DashboardDefinition> all, string name, string? model = null) =>
        model is null
            ? McpToolSupport.Error(
                $"No dashboard named '{name}'.",
                $"Existing dashboards: {string.Join(", ", all.Select(d => d.Name))}.")
            : McpToolSupport.Error(
                $"Model '{model}' defines no screen named '{name}'.",
                $"Its screens: {string.Join(", ", all.Select(d => d.Name))}.");

    private static CellRect Bounds(DashboardComponent component) =>
        new(component.X, component.Y, component.W, component.H);

    private string PaletteKindsHint() =>
        $"Valid kinds: {string.Join(", ", _catalog.PaletteComponents.Select(d => d.Kind))}.";

    /// <summary>
    /// Parse errors and non-object roots such as arrays or numbers both return false.
    /// </summary>
    private static bool IsJsonObject(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
