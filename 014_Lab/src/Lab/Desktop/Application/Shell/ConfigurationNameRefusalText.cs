using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Definitions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// The operator's words for a refused configuration name: the refusal's reason in the vocabulary,
/// its subject as fact {0} and its arguments after it.
/// </summary>
public static class ConfigurationNameRefusalText
{
    /// <summary>
    /// The refusal in the vocabulary's words; the domain's own sentence when the vocabulary has no
    /// entry for the reason.
    /// </summary>
    public static string For(ConfigurationNameRefusal refusal, IStringLocalizer vocabulary)
    {
        System.ArgumentNullException.ThrowIfNull(refusal);
        System.ArgumentNullException.ThrowIfNull(vocabulary);
        var facts = new object[refusal.Arguments.Count + 1];
        facts[0] = refusal.Subject;
        for (var index = 0; index < refusal.Arguments.Count; index++)
        {
            facts[index + 1] = refusal.Arguments[index];
        }

        var text = vocabulary[$"NameRefusal_{refusal.Reason}", facts];
        return text.ResourceNotFound ? refusal.ToString() : text.Value;
    }

    /// <summary>
    /// The words for the name refusal the exception or its base exception carries; any other
    /// exception is told by its own message.
    /// </summary>
    public static string Of(System.Exception exception, IStringLocalizer vocabulary)
    {
        System.ArgumentNullException.ThrowIfNull(exception);
        return (exception as ConfigurationNameException ?? exception.GetBaseException() as ConfigurationNameException) is { } refused
            ? For(refused.Refusal, vocabulary)
            : exception.Message;
    }
}
