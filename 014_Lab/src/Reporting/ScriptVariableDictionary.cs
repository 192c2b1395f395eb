/*
 * Exposes the scripts' variables as a tree of dictionary nodes, each holding the path prefix that
 * leads to it. Build creates the folder nodes up front from every address, so a lookup first
 * checks a node's folder children and only otherwise joins the prefix with the key and asks the
 * resolver for a variable. Reads wrap a resolved variable in a VariableScriptPoint. Writes go to
 * the scope's sink and record a failed write on the scope instead of throwing. Enumeration,
 * counting and removal do not list the variables.
 */
using System.Collections;
using Lab.Desktop.Application.Services.Logic;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Microsoft.Extensions.Localization;

namespace Reporting;

/// <summary>
/// The scripts' <c>variables</c> root. Variables are reached the way metadata
/// trees are — one segment per folder plus the leaf, walked with
/// brackets for anything that is not a plain identifier:
/// <c>variables.Conveyor.Speed</c>, <c>variables["Delivery Count"]</c>.
/// </summary>
internal sealed class ScriptVariableDictionary : IDictionary<string, object?>
{
    private readonly IReadOnlyList<string> _path;
    private readonly Func<IReadOnlyList<string>, LogicPointHandle?> _resolve;
    private readonly ActionContext _scope;
    private readonly IStringLocalizer _t;
    private readonly Dictionary<string, ScriptVariableDictionary> _folders = new(StringComparer.Ordinal);

    /// <summary>
    /// Nodes are built only by Build and Child; each keeps the resolver and scope it was given, so
    /// every level resolves against the same source.
    /// </summary>
    private ScriptVariableDictionary(IReadOnlyList<string> path,
        Func<IReadOnlyList<string>, LogicPointHandle?> resolve, ActionContext scope)
    {
        _path = path;
        _resolve = resolve;
        _scope = scope;
        _t = scope.Text;
    }

    /// <summary>The root, with a folder node built for every folder chain in
    /// <paramref name="paths"/>, so
    /// <c>variables["Near"]["Line"]["Pump A"]</c> walks the folders
    /// <c>Near/Line</c>.</summary>
    public static ScriptVariableDictionary Build(IReadOnlyList<LogicAddress> paths,
        Func<IReadOnlyList<string>, LogicPointHandle?> resolve, ActionContext scope)
    {
        // The constructor reads scope.Text, so a null scope must fail here; paths and resolve are
        // not checked.
        ArgumentNullException.ThrowIfNull(scope);

        var root = new ScriptVariableDictionary([], resolve, scope);

        foreach (var path in paths)
        {
            var node = root;
            // The last segment is the variable itself, so only the segments before it become
            // folders: Near, Line, Pump A builds Near and Near/Line, while a one-segment address
            // builds no folder.
            for (var i = 0; i < path.Segments.Count - 1; i++)
                node = node.Child(path.Segments[i]);
        }

        return root;
    }

    /// <summary>
    /// A folder name returns that folder; otherwise the name binds to the
    /// variable's value. Only memory variables can be assigned.
    /// </summary>
    public object? this[string name]
    {
        // A folder shadows a variable of the same name at that level; a name that is neither
        // throws KeyNotFoundException rather than returning null.
        get => _folders.TryGetValue(name, out var folder)
            ? folder
            : Read(PathWith(name)) ?? throw UnknownName(name);
        set
        {
            // An unknown name is never created by assignment; it throws just like a read.
            VariableDefinition variable = ResolveVariable(PathWith(name)) ?? throw UnknownName(name);
            if (variable.Kind is VariableKind.Expression)
            {
                throw new InvalidOperationException(_t["Script_ExpressionVariable", $"{LogicRoot.Variables}.{PathText(name)}"].Value);
            }

            LogicWriteOutcome outcome = _scope.Sink.Write(variable, value);
            // A rejected write is recorded on the scope and the script continues; the sink's
            // reason is preferred over the generic localized message.
            if (!outcome.Written)
                _scope.AddFailure($"{LogicRoot.Variables}.{PathText(name)}", outcome.Reason ?? _t["Write_Failed", PathText(name)].Value);
        }
    }

    public bool ContainsKey(string key)
        => _folders.ContainsKey(key) || ResolveVariable(PathWith(key)) is not null;

    public bool TryGetValue(string key, out object? value)
    {
        // Unlike the indexer, a missing name gives false and null rather than an exception.
        value = _folders.TryGetValue(key, out var folder) ? folder : Read(PathWith(key));
        return value is not null;
    }

    public ICollection<string> Keys => throw new NotSupportedException();
    public ICollection<object?> Values => throw new NotSupportedException();
    /// <summary>
    /// Names resolve on demand, so Count stays 0 even when lookups succeed.
    /// </summary>
    public int Count => 0;
    public bool IsReadOnly => false;

    /// <summary>
    /// Both Add overloads assign through the indexer, so they follow the same rules and simply
    /// overwrite an existing value.
    /// </summary>
    public void Add(string key, object? value) => this[key] = value;

    public void Add(KeyValuePair<string, object?> item) => this[item.Key] = item.Value;

    public void Clear() => throw new NotSupportedException();

    public bool Contains(KeyValuePair<string, object?> item) => ContainsKey(item.Key);

    public void CopyTo(KeyValuePair<string, object?>[] array, int arrayIndex) => throw new NotSupportedException();

    public bool Remove(string key) => throw new NotSupportedException();

    public bool Remove(KeyValuePair<string, object?> item) => throw new NotSupportedException();

    /// <summary>
    /// Enumeration yields nothing, for the same reason Count is 0.
    /// </summary>
    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
        => Enumerable.Empty<KeyValuePair<string, object?>>().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>A path that does not name a variable reads as <c>null</c>.</summary>
    private VariableScriptPoint? Read(IReadOnlyList<string> path)
        => _resolve(path) is { Target: VariableDefinition variable } handle
            ? new(variable, handle.VariableReading ?? variable.Snapshot())
            : null;

    /// <summary>
    /// Null both when nothing resolves and when the target is not a variable.
    /// </summary>
    private VariableDefinition? ResolveVariable(IReadOnlyList<string> path)
        => _resolve(path)?.Target as VariableDefinition;

    /// <summary>
    /// Reusing an existing child keeps shared prefixes on one node: Near/Line and Near/Valve both
    /// hang under a single Near.
    /// </summary>
    private ScriptVariableDictionary Child(string name)
    {
        if (!_folders.TryGetValue(name, out ScriptVariableDictionary? child))
        {
            child = new ScriptVariableDictionary(PathWith(name), _resolve, _scope);
            _folders[name] = child;
        }
        return child;
    }

    private KeyNotFoundException UnknownName(string name)
        => new(_t["Write_VariableNotFound", PathText(name)].Value);

    /// <summary>
    /// Always a new array of prefix plus name: prefix Conveyor with Speed gives Conveyor, Speed; at
    /// the root it is just the name.
    /// </summary>
    private string[] PathWith(string name)
    {
        string[] path = new string[_path.Count + 1];
        int i = 0;
        foreach (string segment in _path)
            path[i++] = segment;
        path[i] = name;
        return path;
    }

    /// <summary>
    /// Dot-joined path used only in messages, e.g. Conveyor.Speed.
    /// </summary>
    private string PathText(string name)
        => string.Join('.', PathWith(name));
}
