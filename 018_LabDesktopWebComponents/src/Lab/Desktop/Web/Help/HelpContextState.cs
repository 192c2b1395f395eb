using Lab.Desktop.Application.Shell;

namespace Lab.Desktop.Web.Help;

/// <summary>
/// What the shell is currently showing, so that the help panel can open the right article.
///
/// Scoped to one circuit (one operator view): it describes <em>that</em> browser's page, and having
/// it shared would mean one operator's help opening on another's screen. The shell publishes, the
/// panel listens - neither knows about the other's page type.
/// </summary>
public sealed class HelpContextState
{
    public event Action? Changed;

    /// <summary>
    /// The section the operator is looking at, by its stable key ("Diagnostics", "Settings") - what
    /// <see cref="HelpTopic.Section"/> is compared with. Null once a page has no section (Start).
    /// </summary>
    public string? Section { get; private set; }

    public void Publish(string? section)
    {
        // Blank input counts as no section. Listeners are notified only when the normalized value
        // actually changes.
        var normalized = string.IsNullOrWhiteSpace(section) ? null : section.Trim();
        if (string.Equals(Section, normalized, StringComparison.Ordinal)) return;

        Section = normalized;
        Changed?.Invoke();
    }

    /// <summary>
    /// An explicit request to show a topic, from a page's own "what is this?" affordance.
    ///
    /// A <see cref="Changed"/>-based broadcast is wrong for this: it carries no value, so every
    /// listener has to pull, and a listener that is not attached at that instant sees nothing at
    /// all - the request is simply lost. The request carries its value instead, so the value *is*
    /// the change and a second handler can only ever see the request the first did.
    /// </summary>
    public event Action<HelpTopic>? TopicRequested;

    public void RequestTopic(HelpTopic topic)
    {
        ArgumentNullException.ThrowIfNull(topic);
        // Handlers that are not attached when this runs never see the request; nothing is queued
        // for them.
        TopicRequested?.Invoke(topic);
    }
}
