/*
 * Builds the script globals for one run. Each named root other than Variables gets an
 * ExpandoObject tree that holds a script point for each resolved read. Variables is bound to a
 * dictionary built from its reads and assignments, with points resolved through the address space.
 */
using System.Dynamic;
using Jint;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Reporting;

internal sealed partial class ActionScriptRunner
{
    private void BindGlobals(
        Engine engine,
        IReadOnlyList<LogicRoot> roots,
        IReadOnlyList<LogicAddress> reads,
        IReadOnlyList<LogicAddress> assignments,
        ActionContext scope,
        DateTimeOffset instant)
    {
        // An empty object is made even for a named root that nothing is read under, so that name
        // still exists as a global.
        var classes = new Dictionary<LogicRoot, ExpandoObject>(roots.Count);
        foreach (LogicRoot root in roots)
            if (root != LogicRoot.Variables)
                classes[root] = new();

        foreach (LogicAddress read in reads)
        {
            if (read.Root == LogicRoot.Variables) continue;
            LogicPointHandle? handle = _addressSpace.Resolve(read);
            // A read that does not resolve is skipped rather than bound.
            if (handle is null) continue;
            handle.Refresh();
            if (!classes.TryGetValue(read.Root, out ExpandoObject? tree))
            {
                tree = new();
                classes[read.Root] = tree;
            }

            IDictionary<string, object?> node = tree;
            // For Connector.A.B.C the loop creates objects A and B, and the point goes under C; a
            // later read of Connector.A.B.D reuses both.
            for (int i = 0; i < read.Segments.Count - 1; i++)
            {
                if (node.TryGetValue(read.Segments[i], out object? child) && child is ExpandoObject nestedClass)
                {
                    node = nestedClass;
                    continue;
                }

                var intermediate = new ExpandoObject();
                node[read.Segments[i]] = intermediate;
                node = intermediate;
            }

            // The current time is the run's own instant.
            string last = read.Segments[read.Segments.Count - 1];
            node[last] = read.Root == LogicRoot.System && last == "Now"
                ? instant
                : LogicScriptHelpers.CreateScriptPoint(handle);
        }

        foreach (KeyValuePair<LogicRoot, ExpandoObject> root in classes)
            engine.SetValue(root.Key.ToString(), root.Value);

        // Assignments are included so an assigned variable is in the dictionary even when the
        // script never reads it.
        engine.SetValue(
            "Variables",
            ScriptVariableDictionary.Build(
                [.. reads.Where(read => read.Root == LogicRoot.Variables), .. assignments],
                ResolveVariable,
                scope));
    }

    private LogicPointHandle ResolveVariable(IReadOnlyList<string> segments) =>
        _addressSpace.Resolve(new LogicAddress(LogicRoot.Variables, segments));
}
