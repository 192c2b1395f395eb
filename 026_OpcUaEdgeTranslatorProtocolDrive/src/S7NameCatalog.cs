using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using S7CommPlusDriver;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

#region S7NameCatalog - internal

/// <summary>
/// The browsed variables, indexed by name, with the leaves of each complete DTL
/// structure collapsed into one DTL variable. Lookups try the exact name, then a
/// unique case-insensitive match, and name the enclosing DTL for a DTL field.
/// </summary>
internal sealed class S7NameCatalog
{
    #region Constants

    /// <summary>The wire type tag of a DTL variable.</summary>
    private const uint DtlType = 67;

    /// <summary>The wire type tag of a DTL's year field.</summary>
    private const uint UIntType = 53;

    /// <summary>The wire type tag of a DTL's month to second fields.</summary>
    private const uint USIntType = 52;

    /// <summary>The wire type tag of a DTL's nanosecond field.</summary>
    private const uint UDIntType = 54;
    #endregion Constants

    #region Fields

    /// <summary>The fields of a DTL structure and their wire type tags.</summary>
    private static readonly Dictionary<string, uint> DtlFields = new(StringComparer.Ordinal)
    {
        ["YEAR"] = UIntType,
        ["MONTH"] = USIntType,
        ["DAY"] = USIntType,
        ["WEEKDAY"] = USIntType,
        ["HOUR"] = USIntType,
        ["MINUTE"] = USIntType,
        ["SECOND"] = USIntType,
        ["NANOSECOND"] = UDIntType };

    /// <summary>
    /// The variables by exact name; the first variable wins when two share a name.
    /// </summary>
    private readonly Dictionary<string, S7NameVariable> _byName;

    /// <summary>The variables by name, compared case-insensitively.</summary>
    private readonly ILookup<string, S7NameVariable> _byFoldedName;

    /// <summary>The names of the DTL variables, compared case-insensitively.</summary>
    private readonly HashSet<string> _dtls;
    #endregion Fields

    #region Constructor

    private S7NameCatalog(IReadOnlyList<S7NameVariable> variables)
    {
        Variables = variables;
        _byName = new Dictionary<string, S7NameVariable>(StringComparer.Ordinal);
        foreach (var variable in variables)
        {
            // TryAdd keeps the first variable under a duplicate name; later ones stay reachable
            // only through the case-insensitive lookup and the Variables list.
            _byName.TryAdd(variable.Name, variable);
        }

        // Every variable is kept here, duplicates included, so Find can tell a unique folded match
        // from an ambiguous one.
        _byFoldedName = variables.ToLookup(
            variable => variable.Name,
            StringComparer.OrdinalIgnoreCase);

        _dtls = variables
            .Where(variable => variable.Softdatatype == DtlType)
            .Select(variable => variable.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
    #endregion Constructor

    #region Properties

    /// <summary>The variables of the catalog, each DTL structure as one variable.</summary>
    public IReadOnlyList<S7NameVariable> Variables { get; }
    #endregion Properties

    #region Public methods

    /// <summary>Builds the catalog from a browse, collapsing each complete DTL structure into one variable.</summary>
    /// <exception cref="ArgumentNullException">browsed is null.</exception>
    public static S7NameCatalog From(IEnumerable<VarInfo> browsed)
    {
        ArgumentNullException.ThrowIfNull(browsed);

        // Null entries and entries without a name are dropped before any splitting, so Split never
        // sees null.
        var leaves = browsed.Where(info => !string.IsNullOrEmpty(info?.Name)).ToList();
        // A leaf counts as a DTL field only when its last level is a known field name, matched
        // case-sensitively, and its wire type tag is that field's tag.
        var structures = leaves
            .Select(info => (info, parts: Split(info.Name)))
            .Where(entry => entry.parts.parent is not null
                && DtlFields.TryGetValue(entry.parts.field, out var softdatatype)
                && softdatatype == entry.info.Softdatatype)
            .GroupBy(entry => entry.parts.parent, StringComparer.Ordinal)
            .Where(group =>
                group.Select(entry => entry.parts.field).Distinct(StringComparer.Ordinal).Count() == DtlFields.Count
                && leaves.Count(info => Split(info.Name).parent == group.Key) == DtlFields.Count)
            .ToDictionary(
                group => group.Key,
                group => group.Select(entry => entry.info).ToList(),
                StringComparer.Ordinal);

        var catalog = new List<S7NameVariable>(leaves.Count);
        var done = new HashSet<string>(StringComparer.Ordinal);
        foreach (var info in leaves)
        {
            // Leaves keep their browse order, and the collapsed DTL takes the place of its first
            // field.
            var parent = Split(info.Name).parent;
            if (parent is not null && structures.TryGetValue(parent, out var fields))
            {
                // The DTL entry is added once, from whichever of its fields comes first, and its
                // other fields are skipped.
                if (done.Add(parent))
                {
                    var structureAddress = info.AccessSequence;
                    // The structure's address is the field's access sequence without its last
                    // dotted step; with no dot past the start, the field's address is used
                    // unchanged.
                    var dot = structureAddress.LastIndexOf('.');
                    catalog.Add(new S7NameVariable(
                        parent,
                        dot > 0 ? structureAddress[..dot] : structureAddress,
                        DtlType,
                        fields.All(field => field.HmiVisible),
                        fields.All(field => field.HmiAccessible),
                        fields.Any(field => field.HmiReadonly)));
                }
            }
            else
            {
                catalog.Add(new S7NameVariable(
                    info.Name,
                    info.AccessSequence,
                    info.Softdatatype,
                    info.HmiVisible,
                    info.HmiAccessible,
                    info.HmiReadonly));
            }
        }

        return new S7NameCatalog(catalog);
    }

    /// <summary>
    /// Finds the variable a name addresses: the exact name, else a unique
    /// case-insensitive match. A <see langword="null"/> result with
    /// <paramref name="dtl"/> set means the name is a field of that DTL variable;
    /// a <see langword="null"/> result with <paramref name="dtl"/> null names nothing.
    /// </summary>
    public S7NameVariable? Find(string name, out string? dtl)
    {
        dtl = null;
        var canonical = S7VariableName.Canonical(name);
        if (_byName.TryGetValue(canonical, out var variable))
        {
            return variable;
        }

        // Two are taken so that a folded name matching several variables counts as ambiguous and
        // falls through to the DTL check.
        var folded = _byFoldedName[canonical].Take(2).ToList();
        if (folded.Count == 1)
        {
            return folded[0];
        }

        // A name that misses both lookups may address a DTL field, such as "Clock.hour", which is
        // reported through dtl with the parent's stored spelling.
        var parts = Split(canonical);
        if (parts.parent is not null
            && DtlFields.ContainsKey(parts.field.ToUpperInvariant())
            && _dtls.Contains(parts.parent))
        {
            // First cannot throw here, since the Contains check has just found a match under the
            // same comparison.
            dtl = _dtls.First(candidate => string.Equals(candidate, parts.parent, StringComparison.OrdinalIgnoreCase));
        }

        return null;
    }

    /// <summary>Splits a symbol at its last dot into parent and leaf; parent is null for a single-level symbol.</summary>
    private static (string? parent, string field) Split(string name)
    {
        var cut = name.LastIndexOf('.');
        // A dot at index 0 gives no parent, so ".X" counts as a single-level symbol.
        return cut > 0 ? (name[..cut], name[(cut + 1)..]) : (null, name);
    }
    #endregion Public methods
}

/// <summary>
/// The outcome of opening a connection, with the driver's error code and cause.
/// </summary>
/// <param name="Result">The outcome classification.</param>
/// <param name="Code">The driver exception's error code, 0 on a clean open.</param>
/// <param name="Cause">The driver exception's message naming the cause; empty on a clean open.</param>
internal readonly record struct S7NameConnectOutcome(S7NameConnectResult Result, int Code, string Cause)
{
    /// <summary>The clean open.</summary>
    public static S7NameConnectOutcome Opened { get; } = new(S7NameConnectResult.Connected, 0, string.Empty);
}
#endregion S7NameCatalog - internal
