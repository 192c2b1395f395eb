namespace Opc.Ua.Edge.Translator.Models;

/// <summary>
/// Any handle other than a list of forms gives null, as do forms whose href is blank.
/// </summary>
public static class CommandAddress
{
    /// <summary>
    /// Where the asset wants a command performed, from the first of its forms that names one.
    /// Null when the action carries no address to answer.
    /// </summary>
    public static string? Of(MethodState method) =>
        ((method as NodeState)?.Handle as List<GenericForm>)?
        .Select(form => form?.Href)
        .FirstOrDefault(href => !string.IsNullOrWhiteSpace(href));
}
