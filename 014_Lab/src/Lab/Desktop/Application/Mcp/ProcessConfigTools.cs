/*
 * Lets MCP change one Process panel's icon and its flag for appearing on the View page. When a
 * ConfigurationMutationGate is present and the current call is not already inside a mutation the
 * gate owns, the tool re-enters itself through the gate so the change runs serialized, and an
 * EngineeringLockedException becomes an error answer. On the direct path the tool finds the model
 * by name, validates the icon, reloads the model by id, prepares its views, finds the panel,
 * applies the given fields, saves and logs. ProcessMcpSupport's lookups all go through one matcher
 * that trims the query, compares names ignoring case, and returns an error object instead of
 * throwing.
 */
using System.ComponentModel;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

[McpServerToolType]
public sealed class ProcessConfigTools
{
    private readonly IProcessService _procedures;
    /// <summary>
    /// When no gate is supplied, the tool edits and saves directly without serialization.
    /// </summary>
    private readonly ConfigurationMutationGate? _configurationMutations;

    public ProcessConfigTools(
        IProcessService procedures,
        ConfigurationMutationGate? configurationMutations = null)
    {
        _procedures = procedures;
        _configurationMutations = configurationMutations;
    }

    [McpServerTool(Name = "process_view_configure", OpenWorld = false),
     Description("Configures one panel of a Process model, and nothing else of the model: the icon drawn beside the panel (an icon-library name, the same library every picker in the app offers; pass \"\" for no icon) and whether the panel stands on the View page (marked, the model puts one entry per unit in the Visualization column). Omitted parameters stay as they are. Cards, names and the rest of the Process configuration are edited on the Process page.")]
    public async Task<object> ProcessViewConfigure(
        [Description("Model whose panel is being configured (display name).")] string model,
        [Description("The panel's display name.")] string view,
        [Description("Icon-library name for the panel's mark; \"\" clears it. Omit to keep the current mark.")] string? icon = null,
        [Description("Whether the View page's Visualization column carries one entry per unit for this panel. Omit to keep the current decision.")] bool? showOnHome = null,
        CancellationToken cancellationToken = default)
    {
        // The same method is handed to the gate with identical arguments. The re-entered call gets
        // past this check only when the gate reports the mutation as owned by the current call, or
        // when there is no gate.
        if (_configurationMutations is { IsOwnedByCurrentMutation: false })
        {
            return await RunEngineeringMutationAsync(
                () => ProcessViewConfigure(model, view, icon, showOnHome, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }

        // The model is matched by name against the full list, then loaded again by id, so a model
        // deleted between the two reads is reported rather than saved.
        var models = await _procedures.GetModelsAsync(cancellationToken).ConfigureAwait(false);
        if (!ProcessMcpSupport.TryFindModel(models, model, out var named, out var error))
        {
            return error!;
        }

        // A null icon keeps the current mark, and "" or whitespace clears it because mark stays
        // null. Any other text must be found in the catalog, and it is checked before the model is
        // loaded, so a bad name changes nothing.
        FluentIconGlyph? mark = null;
        if (!string.IsNullOrWhiteSpace(icon))
        {
            mark = FluentIconCatalog.Find(icon);
            if (mark is null)
            {
                // Up to eight catalog search results are offered as suggestions; with none, the
                // hint shows the expected form of an icon name.
                var close = FluentIconCatalog.Search(icon)
                    .Take(8)
                    .Select(entry => entry.Name)
                    .ToArray();
                return McpToolSupport.Error(
                    $"'{icon}' is not an icon name.",
                    close.Length > 0
                        ? $"Close names: {string.Join(", ", close)}."
                        : "Names read like \"Alert\" or \"Access Time\"; pass \"\" for no icon.");
            }
        }

        var target = await _procedures.GetModelAsync(named.Id, cancellationToken).ConfigureAwait(false);
        if (target is null)
        {
            return McpToolSupport.Error(
                $"Model '{named.Name}' no longer exists.",
                "List models again.");
        }

        // This runs before TryFindView, which searches model.OrderedViews(), so the panel is
        // looked up on the prepared model, and that same target object is what SaveModelAsync
        // receives.
        ProcessWorkspaceState.MaterializeViews(target);

        if (!ProcessMcpSupport.TryFindView(target, view, out var found, out error))
        {
            return error!;
        }

        if (icon is not null)
        {
            // The catalog entry's Name is stored rather than the caller's text. A whitespace-only
            // icon arrives here with mark null, so the icon is cleared.
            found.Icon = mark?.Name;
        }
        if (showOnHome is { } shown)
        {
            found.ShowOnHome = shown;
        }

        // The model is saved even when both optional parameters were omitted; the answer then just
        // echoes the current values.
        await _procedures.SaveModelAsync(target, cancellationToken).ConfigureAwait(false);

        // The two log templates differ only in whether an icon name is included.
        if (found.Icon is { } iconName)
        {
            AppLog.For(LogSource.Agent).Information(
                "MCP process_view_configure: panel {Panel} updated (model {Model}, icon {Icon}, showOnHome {ShowOnHome})",
                found.Name, target.Name, iconName, found.ShowOnHome);
        }
        else
        {
            AppLog.For(LogSource.Agent).Information(
                "MCP process_view_configure: panel {Panel} updated (model {Model}, no icon, showOnHome {ShowOnHome})",
                found.Name, target.Name, found.ShowOnHome);
        }

        return new { model = target.Name, view = found.Name, icon = found.Icon, showOnHome = found.ShowOnHome };
    }

    private async Task<object> RunEngineeringMutationAsync(
        Func<Task<object>> mutation,
        CancellationToken cancellationToken)
    {
        try
        {
            // Only EngineeringLockedException is turned into an answer; any other failure from the
            // gate or the mutation propagates to the caller.
            return await _configurationMutations!.RunSerializedAsync(mutation, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (EngineeringLockedException ex)
        {
            return McpToolSupport.Error(ex.Message, "Finish every active Unit run, then retry the panel change.");
        }
    }
}

/// <summary>
/// Name lookups shared by the Process MCP tools. Each passes its own collection, name selector and
/// noun to TryMatch, and the noun is worded into its error messages.
/// </summary>
internal static class ProcessMcpSupport
{
    public static bool TryFindModel(
        IReadOnlyList<ProcessModel> models,
        string? name,
        out ProcessModel model,
        out object? error)
        => TryMatch(models, m => m.Name, name, "model", out model!, out error);

    public static bool TryFindUnit(
        ProcessModel model,
        string? name,
        out Unit unit,
        out object? error)
        => TryMatch(model.Units, b => b.Name, name, $"unit in model '{model.Name}'", out unit!, out error);

    public static bool TryFindView(
        ProcessModel model,
        string? name,
        out ProcessView view,
        out object? error)
        => TryMatch(
            model.OrderedViews(),
            v => v.Name,
            name,
            $"panel in model '{model.Name}'",
            out view!,
            out error);

    public static bool TryFindProcedure(
        ProcessModel model,
        string? name,
        out Procedure procedure,
        out object? error)
        => TryMatch(model.Procedures, a => a.Name, name, $"procedure in model '{model.Name}'", out procedure!, out error);

    public static bool TryFindDatalog(
        ProcessModel model,
        string? name,
        out Datalog datalog,
        out object? error)
        => TryMatch(model.Datalogs, item => item.Name, name, $"datalog in model '{model.Name}'", out datalog!, out error);

    public static bool TryFindEvaluation(
        ProcessModel model,
        string? name,
        out EvaluationDefinition evaluation,
        out object? error)
        => TryMatch(
            model.Evaluations,
            item => item.Name,
            name,
            $"evaluation in model '{model.Name}'",
            out evaluation!,
            out error);

    public static bool TryFindRecipe(
        ProcessModel model,
        string? name,
        out Recipe recipe,
        out object? error)
        => TryMatch(model.Recipes, item => item.Name, name, $"recipe in model '{model.Name}'", out recipe!, out error);

    /// <summary>
    /// A single activity channel's connection as the model stores it: a tag outside the model, a
    /// variable inside it, or unbound.
    /// </summary>
    public static string DescribeBinding(ChannelBinding? binding)
    {
        // A binding that is not a tag is described as a variable, for example a tag binding gives
        // "tag:" followed by its TagKey.
        if (binding is null || !binding.IsBound)
            return "(unbound)";
        return binding.BindsToTag
            ? $"tag:{binding.TagKey}"
            : $"variable:{binding.VariableKey}";
    }

    /// <summary>
    /// On failure, match is left as default and error holds the answer to return, so callers must
    /// check the result before using match. Only the query is trimmed, not the item names: "  mixer
    /// " finds "Mixer", but not an item named "Mixer " with a trailing space.
    /// </summary>
    private static bool TryMatch<T>(
        IEnumerable<T> items,
        Func<T, string> nameOf,
        string? name,
        string noun,
        out T match,
        out object? error) where T : class
    {
        var query = name?.Trim() ?? string.Empty;
        if (query.Length == 0)
        {
            match = default!;
            error = McpToolSupport.Error($"A {noun} name is required.", "Pass a non-empty name.");
            return false;
        }

        // items is enumerated once into an array because it is read twice, once for matches and
        // once for the list of known names.
        var all = items.ToArray();
        var matches = all
            .Where(item => string.Equals(nameOf(item), query, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Duplicate names are refused outright rather than resolved to the first one, so the
        // caller can never act on the wrong item by name.
        if (matches.Length > 1)
        {
            match = default!;
            error = McpToolSupport.Error(
                $"{matches.Length} {noun}s are named '{query}' — the name is ambiguous.",
                "Rename the duplicates so it can be addressed by name.");
            return false;
        }

        if (matches.Length == 0)
        {
            match = default!;
            // At most twenty existing names are quoted, in the collection's own order, to keep the
            // error short.
            var known = all.Select(item => $"'{nameOf(item)}'").Take(20).ToArray();
            error = McpToolSupport.Error(
                $"No {noun} named '{query}'.",
                known.Length == 0 ? $"No {noun}s exist yet." : $"Existing: {string.Join(", ", known)}.");
            return false;
        }

        match = matches[0];
        error = null;
        return true;
    }
}
