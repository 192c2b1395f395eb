namespace Opc.Ua.Edge.Translator.Models;

public static class CommandInput
{
    /// <summary>
    /// The name of the action's first named argument; null when the action has no named argument.
    /// </summary>
    public static string? NameOf(MethodState method)
    {
        var inputs = method?.InputArguments?.Value;
        // Null or empty arguments give null.
        if (inputs is not { Length: > 0 }) return null;
        // Unnamed or blank-named arguments are skipped, so a later named one can still be
        // returned.
        foreach (var input in inputs)
            if (!string.IsNullOrWhiteSpace(input?.Name))
                return input!.Name;
        return null;
    }
}
