/*
 * Rewrites old addresses to new ones in memory variable expressions, action scripts, alarm
 * conditions and dashboard component property JSON, using rename rules compiled into one regex.
 * ScanCoreAsync walks these four sources in that order and passes each hit through an optional
 * filter and a set of seen locations. It then either counts the hit or builds an operation. Each
 * operation pairs a save of an edited detached copy with a save of an unedited copy, so the change
 * can be undone. In dashboard JSON, only string values under address-named properties are
 * rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Reporting;

internal sealed class ReferenceRewriter
{
    /// <summary>
    /// Supplies the variables, actions and alarms that are scanned; the other services save edited
    /// copies, and the dashboard service also supplies the dashboards.
    /// </summary>
    private readonly ILogicRuntime _logic;
    private readonly IVariableService _variables;
    private readonly IActionService _actions;
    private readonly IAlarmService _alarms;
    private readonly IDashboardService _dashboards;

    public ReferenceRewriter(
        ILogicRuntime logic,
        IVariableService variables,
        IActionService actions,
        IAlarmService alarms,
        IDashboardService dashboards)
    {
        _logic = logic;
        _variables = variables;
        _actions = actions;
        _alarms = alarms;
        _dashboards = dashboards;
    }

    /// <summary>
    /// Builds one operation per changed variable, action and alarm, and one per changed dashboard.
    /// The filter drops usages from the plan, and rewriteReferences picks which method saves
    /// alarms. An empty plan results when no rule actually changes an address.
    /// </summary>
    public async Task<AddressReferencePlan> PlanRewriteAsync(
        IReadOnlyList<TagRenameRule> replacements,
        CancellationToken cancellationToken = default,
        Func<AddressReferenceUsage, bool>? usageFilter = null,
        bool rewriteReferences = true)
    {
        var scan = await ScanCoreAsync(
            replacements, true, usageFilter, rewriteReferences, cancellationToken);
        return new AddressReferencePlan(scan.Operations);
    }

    /// <summary>
    /// Counts distinct usages without making copies. No filter is applied, and dashboard JSON is
    /// only searched, never reserialized.
    /// </summary>
    public async Task<int> CountReferencesAsync(
        IReadOnlyList<TagRenameRule> replacements,
        CancellationToken cancellationToken = default)
    {
        var scan = await ScanCoreAsync(
            replacements, false, null, true, cancellationToken);
        return scan.Count;
    }

    /// <summary>
    /// Cancellation is checked before each item and each dashboard component. A usage adds to the
    /// count only after it passes both the filter and the duplicate check.
    /// </summary>
    private async Task<ScanResult> ScanCoreAsync(
        IReadOnlyList<TagRenameRule> replacements,
        bool collectOperations,
        Func<AddressReferenceUsage, bool>? usageFilter,
        bool rewriteReferences,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(replacements);
        // Throws ArgumentException for null entries, blank addresses or conflicting targets. Rules
        // that map an address to itself are dropped, so a list made only of such rules gives an
        // empty map and a zero result.
        var map = AddressReplacements.Create(replacements);
        if (map.IsEmpty)
        {
            return new ScanResult(0, []);
        }

        var count = 0;
        var operations = new List<AddressReferencePlan.ReferenceOperation>();
        // Keyed by kind, owner id and target id. Logic items use Guid.Empty as their owner, so
        // their own id identifies them.
        var seenUsages = new HashSet<ReferenceLocation>();

        var affectedVariables = new List<AddressReferencePlan.ReferenceOperation>();
        // Iterates over a copied array, so changes to the runtime collection during the scan do
        // not affect this loop.
        foreach (var variable in _logic.Variables.ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only memory variables are rewritten; other kinds are skipped even if their
            // expression contains an old address.
            if (variable.Kind != VariableKind.Memory ||
                !map.TryReplace(variable.Expression, out var expression))
            {
                continue;
            }

            var usage = new AddressReferenceUsage(
                LogicBindingKind.Variable, string.Empty, variable.Name, Guid.Empty, variable.Id);
            if (!TryCountUsage(usage, usageFilter, seenUsages))
            {
                continue;
            }

            count++;
            if (!collectOperations)
            {
                continue;
            }

            // Both copies are taken at scan time, so undo restores the state as it was when
            // scanned, not when the operation was applied.
            var replacement = variable.CreateDetachedCopy();
            var original = variable.CreateDetachedCopy();
            replacement.Expression = expression;
            affectedVariables.Add(new AddressReferencePlan.ReferenceOperation(
                $"variable '{variable.Name}'", new SingleItemList<AddressReferenceUsage>(usage),
                ct => _variables.SaveVariableAsync(replacement, ct),
                ct => _variables.SaveVariableAsync(original, ct)));
        }

        operations.AddRange(affectedVariables);
        foreach (var action in _logic.Actions.ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!map.TryReplace(action.Script, out var script))
            {
                continue;
            }

            var usage = new AddressReferenceUsage(
                LogicBindingKind.Action, string.Empty, action.Name, Guid.Empty, action.Id);
            if (!TryCountUsage(usage, usageFilter, seenUsages))
            {
                continue;
            }

            count++;
            if (!collectOperations)
            {
                continue;
            }

            var replacement = action.CreateDetachedCopy();
            var original = action.CreateDetachedCopy();
            replacement.Script = script;
            operations.Add(new AddressReferencePlan.ReferenceOperation(
                $"action '{action.Name}'", new SingleItemList<AddressReferenceUsage>(usage),
                ct => _actions.SaveActionAsync(replacement, ct),
                ct => _actions.SaveActionAsync(original, ct)));
        }

        foreach (var alarm in _logic.Alarms.ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!map.TryReplace(alarm.Condition, out var condition))
            {
                continue;
            }

            var usage = new AddressReferenceUsage(
                LogicBindingKind.Alarm, string.Empty, alarm.Name, Guid.Empty, alarm.Id);
            if (!TryCountUsage(usage, usageFilter, seenUsages))
            {
                continue;
            }

            count++;
            if (!collectOperations)
            {
                continue;
            }

            var replacement = alarm.CreateDetachedCopy();
            var original = alarm.CreateDetachedCopy();
            replacement.Condition = condition;

            // The save method is chosen once, so the apply step and the undo step of an alarm
            // always go through the same service method.
            Func<AlarmDefinition, CancellationToken, Task> save = rewriteReferences
                ? _alarms.SaveReferenceRewriteAsync
                : _alarms.SaveAlarmAsync;
            operations.Add(new AddressReferencePlan.ReferenceOperation(
                $"alarm '{alarm.Name}'", new SingleItemList<AddressReferenceUsage>(usage),
                ct => save(replacement, ct),
                ct => save(original, ct)));
        }

        var dashboards = await _dashboards
            .GetDashboardsAsync(cancellationToken);
        foreach (var dashboard in dashboards)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Maps each changed component id to its rewritten JSON, so that all of a dashboard's
            // changed components go into a single save.
            var changedProperties = new Dictionary<Guid, string?>();
            var usages = new List<AddressReferenceUsage>();
            foreach (var component in dashboard.Components)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string? properties = null;
                // When planning, the JSON is rewritten in one pass and the result is kept. When
                // counting, the search stops at the first replaceable address.
                if (collectOperations)
                {
                    if (!TryReplaceAddresses(component.PropertiesJson, map, out var rewritten))
                    {
                        continue;
                    }

                    properties = rewritten;
                }
                else if (!HasReplaceableAddress(component.PropertiesJson, map))
                {
                    continue;
                }

                var usage = new AddressReferenceUsage(
                    LogicBindingKind.Dashboard, dashboard.Name, component.Kind, dashboard.Id, component.Id);
                if (!TryCountUsage(usage, usageFilter, seenUsages))
                {
                    continue;
                }

                count++;
                if (!collectOperations)
                {
                    continue;
                }

                usages.Add(usage);
                changedProperties[component.Id] = properties;
            }

            // In counting mode this list stays empty, so no dashboard copies or operations are
            // made.
            if (usages.Count == 0)
            {
                continue;
            }

            var replacement = dashboard.CreateDetachedCopy();
            var original = dashboard.CreateDetachedCopy();
            // Rewritten JSON is applied to the components of the copy by matching component ids.
            foreach (var component in replacement.Components)
            {
                if (changedProperties.TryGetValue(component.Id, out var properties))
                {
                    component.PropertiesJson = properties;
                }
            }

            operations.Add(new AddressReferencePlan.ReferenceOperation(
                $"dashboard '{dashboard.Name}'", usages,
                ct => _dashboards.SaveDashboardAsync(replacement, ct),
                ct => _dashboards.SaveDashboardAsync(original, ct)));
        }

        return new ScanResult(count, operations);
    }

    private readonly record struct ScanResult(int Count, IReadOnlyList<AddressReferencePlan.ReferenceOperation> Operations);

    private readonly record struct ReferenceLocation(LogicBindingKind Kind, Guid OwnerId, Guid TargetId);

    /// <summary>
    /// The filter runs first, so a usage it rejects is never added to the set. HashSet.Add returns
    /// false for a location already seen, which stops the same item from being counted twice.
    /// </summary>
    private static bool TryCountUsage(
        AddressReferenceUsage usage,
        Func<AddressReferenceUsage, bool>? usageFilter,
        HashSet<ReferenceLocation> seenUsages)
    {
        if (usageFilter is not null && !usageFilter(usage))
        {
            return false;
        }

        return seenUsages.Add(new ReferenceLocation(usage.Kind, usage.OwnerId, usage.TargetId));
    }

    /// <summary>
    /// The output starts as the input, so a false result leaves the caller with the original text.
    /// JSON that fails to parse, or the literal null, gives false. On success the whole document is
    /// reserialized, which can change formatting outside the replaced values.
    /// </summary>
    internal static bool TryReplaceAddresses(string? json, AddressReplacements map, out string? rewritten)
    {
        rewritten = json;
        JsonNode? root;
        try { root = JsonNode.Parse(json); }
        catch (JsonException) { return false; }
        if (root is null || !Visit(root, addressContext: false, map, detectOnly: false))
        {
            return false;
        }

        rewritten = root.ToJsonString();
        return true;
    }

    internal static bool HasReplaceableAddress(string? json, AddressReplacements map)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(json); }
        catch (JsonException) { return false; }
        return root is not null && Visit(root, addressContext: false, map, detectOnly: true);
    }

    /// <summary>
    /// Once a property name passes IsAddressProperty, the address context stays on for every
    /// descendant, including array elements. For example, if "x" is an address property, then "A1"
    /// in {"x":{"y":["A1"]}} is rewritten. Only string values inside the context go to TryReplace.
    /// With detectOnly set, the first hit returns true and nothing is modified.
    /// </summary>
    private static bool Visit(JsonNode node, bool addressContext, AddressReplacements map, bool detectOnly)
    {
        var changed = false;
        if (node is JsonObject obj)
        {
            // Keys are copied first so that assigning to obj[name] inside the loop does not change
            // the sequence being enumerated.
            foreach (var name in obj.Select(p => p.Key).ToArray())
            {
                var item = obj[name]!;
                var context = addressContext || ComponentCatalog.IsAddressProperty(name);
                if (context &&
                    item is JsonValue value &&
                    value.TryGetValue<string>(out var address) &&
                    map.TryReplace(address, out var replacement))
                {
                    if (detectOnly) return true;
                    obj[name] = replacement;
                    changed = true;
                    // A value that was just replaced is not visited again.
                    continue;
                }

                if (Visit(item, context, map, detectOnly))
                {
                    if (detectOnly) return true;
                    changed = true;
                }
            }
        }
        else if (node is JsonArray array)
        {
            // Array elements inherit the context of the array; they never open a new one, because
            // they have no property name.
            for (var i = 0; i < array.Count; i++)
            {
                var item = array[i]!;
                if (addressContext &&
                    item is JsonValue value &&
                    value.TryGetValue<string>(out var address) &&
                    map.TryReplace(address, out var replacement))
                {
                    if (detectOnly) return true;
                    array[i] = replacement;
                    changed = true;
                    continue;
                }

                if (Visit(item, addressContext, map, detectOnly))
                {
                    if (detectOnly) return true;
                    changed = true;
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// Holds an ordinal old-to-new dictionary and one alternation regex built from its keys.
    /// IsEmpty is true when no effective rule exists.
    /// </summary>
    internal sealed class AddressReplacements
    {
        private readonly IReadOnlyDictionary<string, string> _replacements;
        private readonly Regex? _matcher;

        private AddressReplacements(IReadOnlyDictionary<string, string> replacements, Regex? matcher)
        {
            _replacements = replacements;
            _matcher = matcher;
        }

        public bool IsEmpty => _matcher is null;

        public static AddressReplacements Create(IReadOnlyList<TagRenameRule> replacements)
        {
            // Keys are compared ordinally, so "a1" and "A1" are different addresses.
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in replacements)
            {
                if (item is null)
                    throw new ArgumentException("Address replacements cannot contain null entries.", nameof(replacements));
                if (string.IsNullOrWhiteSpace(item.OldAddress) || string.IsNullOrWhiteSpace(item.NewAddress))
                    throw new ArgumentException("Old and new addresses are required.", nameof(replacements));
                if (string.Equals(item.OldAddress, item.NewAddress, StringComparison.Ordinal))
                    continue;
                // The same old address may repeat if it has the same new address; only differing
                // targets throw.
                if (values.TryGetValue(item.OldAddress, out var existing))
                {
                    if (!string.Equals(existing, item.NewAddress, StringComparison.Ordinal))
                        throw new ArgumentException($"Address '{item.OldAddress}' has conflicting replacements.", nameof(replacements));
                }
                else values.Add(item.OldAddress, item.NewAddress);
            }

            if (values.Count == 0) return new AddressReplacements(values, null);
            // Prefer the longest old address wherever multiple addresses overlap.
            var ordered = values.Keys
                .OrderByDescending(a => a.Length).ThenBy(a => a, StringComparer.Ordinal)
                .Select(Regex.Escape);
            // A match may not follow a word character or a dot, and may not be followed by a word
            // character. So "A1" matches in "A1 + 2" but not in "XA1", "tag.A1" or "A1_". Because
            // longer addresses come first, the rules A1→B1 and A1.X→C turn "A1.X" into "C", not
            // "B1.X". Matching that takes longer than two seconds throws
            // RegexMatchTimeoutException.
            var regex = new Regex(
                @"(?<![\w.])(?<address>" + string.Join('|', ordered) + @")(?![\w])",
                RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
            return new AddressReplacements(values, regex);
        }

        /// <summary>
        /// All matches are replaced in one left-to-right pass, so output is never scanned again.
        /// With A→B and B→C, "A B" becomes "B C". Returns false with the input unchanged when the
        /// map is empty, the text is null or empty, or nothing matched.
        /// </summary>
        public bool TryReplace(string? json, out string? rewritten)
        {
            rewritten = json;
            if (_matcher is null || string.IsNullOrEmpty(json)) return false;
            var result = _matcher.Replace(json, Replacement);
            if (string.Equals(result, json, StringComparison.Ordinal)) return false;
            rewritten = result;
            return true;
        }
        /// <summary>
        /// Each regex alternative is an escaped dictionary key, so the matched text is always found
        /// in the ordinal dictionary.
        /// </summary>
        private string Replacement(Match match) => _replacements[match.Groups["address"].Value];
    }
}
