namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Reporting the outcome of an operator action to the shell's feed.
/// </summary>
public interface IActionFeed
{
    /// <summary>
    /// Reports a message, marked as an error when <paramref name="isError"/> is set.
    /// </summary>
    void Report(string message, bool isError = false);

    /// <summary>
    /// Reports a refusal the operator must correct. By default this is
    /// <see cref="Report(string, bool)"/> with <c>isError: true</c>.
    /// </summary>
    public void ReportRefusal(string message, object subject) => Report(message, isError: true);

    /// <summary>
    /// Clears the latest action outcome when it still belongs to <paramref name="subject"/>.
    /// Does nothing by default.
    /// </summary>
    public void Withdraw(object subject)
    {
    }

    /// <summary>
    /// Reports under the given offer. By default this is a plain, non-error report.
    /// </summary>
    public void Report(string message, ActionFeedOffer offer) => Report(message, isError: false);
}
