using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Models;
using S7CommPlusDriver;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

#region S7NameDescription - internal

/// <summary>
/// Builder of the WoT description from a resolved catalog: every HMI-visible,
/// HMI-accessible variable, titled by the shortest unambiguous tail of its name.
/// </summary>
internal static class S7NameDescription
{
    #region Public methods

    /// <summary>
    /// Builds the Thing Description for the station: one property per HMI-visible,
    /// HMI-accessible variable, read-only where the browse marks it so, with its
    /// <c>s7:unit</c> term where one applies. Variables without a station data type
    /// are counted in one refusal.
    /// </summary>
    /// <exception cref="ArgumentNullException">catalog is null.</exception>
    public static ThingDescription Build(
        string assetName,
        string endpoint,
        S7NameCatalog catalog,
        out IReadOnlyList<DiscoveryRefusal> refused)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        // Only variables that are both HMI-accessible and HMI-visible become properties, and only
        // these are titled, so hidden names never make a visible title ambiguous.
        var variables = catalog.Variables
            .Where(variable => variable.HmiAccessible && variable.HmiVisible)
            .ToList();
        var titles = Titles(variables.Select(variable => variable.Name).ToList());
        var properties = new Dictionary<string, Property>(StringComparer.Ordinal);
        var skipped = 0;
        foreach (var variable in variables)
        {
            // A variable with no station data type becomes no property; it is only counted, and
            // all such variables share one refusal.
            if (S7NameValues.StationType(variable.Softdatatype) is not { } title)
            {
                skipped++;
                continue;
            }

            // A read-only variable has no writeproperty op; the form's href is the full variable
            // name.
            var form = new Newtonsoft.Json.Linq.JObject
            {
                ["href"] = variable.Name,
                ["op"] = variable.HmiReadonly
                    ? new Newtonsoft.Json.Linq.JArray("readproperty", "observeproperty")
                    : new Newtonsoft.Json.Linq.JArray("readproperty", "observeproperty", "writeproperty"),
                ["type"] = WotTypeMap.XsdType(title),
                ["dataType"] = title.ToString(),
            };
            if (S7NameValues.Unit(variable.Softdatatype) is { } unit)
            {
                form["s7:unit"] = unit;
            }

            // The property is keyed by full name, so two variables differing only in case give two
            // separate properties.
            properties[variable.Name] = new Property
            {
                Type = WotTypeMap.WotType(title) switch
                {
                    "boolean" => TypeEnum.Boolean,
                    "number" => TypeEnum.Number,
                    "integer" => TypeEnum.Integer,
                    _ => TypeEnum.String,
                },
                Title = titles[variable.Name],
                ReadOnly = variable.HmiReadonly,
                Forms = new object[] { form },
            };
        }

        // The refusal carries the skipped count and no variable name; without skips the list is
        // empty, not null.
        refused = skipped != 0
            ? new[] { new DiscoveryRefusal(DiscoveryRefusalReason.UnsupportedType, null, skipped) }
            : Array.Empty<DiscoveryRefusal>();

        return new ThingDescription
        {
            Context = new object[] { "https://www.w3.org/2022/wot/td/v1.1" },
            Id = "urn:" + assetName,
            SecurityDefinitions = new SecurityDefinitions { NosecSc = new NosecSc { Scheme = "nosec" } },
            Security = new[] { "nosec_sc" },
            Type = new[] { "Thing" },
            Name = assetName,
            Base = endpoint,
            Title = assetName,
            Properties = properties,
            Actions = new Dictionary<string, TDAction>(StringComparer.Ordinal),
        };
    }

    /// <summary>
    /// Titles each name by the shortest dotted tail of its levels that no other name
    /// shares, or by its full path where every shorter tail is shared.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Titles(IReadOnlyList<string> names)
    {
        var distinct = names.Distinct(StringComparer.Ordinal).ToList();
        // Each name's levels come from S7VariableName.Levels, and the tails are built from these
        // levels rather than by splitting on every dot.
        var levels = distinct.ToDictionary(name => name, S7VariableName.Levels, StringComparer.Ordinal);
        var counts = new Dictionary<int, Dictionary<string, int>>();
        // Tail counts for each length are computed only when first needed and then cached, so each
        // length groups all names just once.
        Dictionary<string, int> cs(int take) =>
            counts.TryGetValue(take, out var dict)
                ? dict
                : counts[take] = distinct.GroupBy(name => Tail(levels[name], take), StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        var titles = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in distinct)
        {
            var path = levels[name];
            // Tails are tried from shortest to longest. For "A.X" and "B.X", "X" is shared, so the
            // titles become "A.X" and "B.X"; a lone "C.Y" gets "Y".
            for (var take = 1; take <= path.Count; take++)
            {
                var title = Tail(path, take);
                // The full path is taken even when shared, which happens only when one name's path
                // is the tail of another's, so every name always gets a title.
                if (take == path.Count || cs(take)![title] == 1)
                {
                    titles[name] = title;
                    break;
                }
            }
        }

        return titles;
    }

    private static string Tail(IReadOnlyList<string> levels, int take) =>
        string.Join('.', levels.Skip(Math.Max(0, levels.Count - take)));
    #endregion Public methods
}
#endregion S7NameDescription - internal
