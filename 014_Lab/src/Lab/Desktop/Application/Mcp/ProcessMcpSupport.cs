using Lab.Desktop.Domain.Features.Process.Definitions;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// Finds a model, and a procedure or unit within it, by the display name a tool call gives:
/// the exact name first, then the only name that matches ignoring case. A miss answers with the
/// tool error naming what there is.
/// </summary>
internal static class ProcessMcpSupport
{
    public static bool TryFindModel(IReadOnlyList<ProcessModel> models, string name, out ProcessModel? model, out object? error) =>
        TryFind(models, name, static candidate => candidate.Name, "model", "Call process_models to list the station's models.", out model, out error);

    public static bool TryFindProcedure(ProcessModel model, string name, out Procedure? procedure, out object? error) =>
        TryFind([.. model.Procedures], name, static candidate => candidate.Name, "procedure",
            $"The procedures of model '{model.Name}' are listed by process_models.", out procedure, out error);

    public static bool TryFindUnit(ProcessModel model, string name, out Unit? unit, out object? error) =>
        TryFind([.. model.Units], name, static candidate => candidate.Name, "unit",
            $"The units of model '{model.Name}' are listed by process_models.", out unit, out error);

    private static bool TryFind<T>(IReadOnlyList<T> items, string name, Func<T, string> nameOf, string what, string hint,
        out T? found, out object? error) where T : class
    {
        var wanted = name?.Trim() ?? string.Empty;
        found = items.FirstOrDefault(item => string.Equals(nameOf(item), wanted, StringComparison.Ordinal));
        if (found is null)
        {
            var loose = items.Where(item => string.Equals(nameOf(item), wanted, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
            if (loose.Count == 1)
                found = loose[0];
        }

        if (found is not null)
        {
            error = null;
            return true;
        }

        var names = items.Select(nameOf).Order(StringComparer.OrdinalIgnoreCase).ToList();
        error = McpToolSupport.Error(
            wanted.Length == 0 ? $"A {what} name is needed." : $"No {what} is named '{wanted}'.",
            names.Count == 0 ? hint : $"The {what}s are: {string.Join(", ", names)}. {hint}");
        return false;
    }
}
