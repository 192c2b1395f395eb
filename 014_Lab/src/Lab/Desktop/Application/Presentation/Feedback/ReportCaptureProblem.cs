namespace Lab.Desktop.Application.Presentation.Feedback;

/// <summary>
/// Why a screenshot attachment was refused.
/// </summary>
public enum ReportCaptureProblem
{
    /// <summary>
    /// None means the screenshot was accepted; the other two values say why it was refused.
    /// </summary>
    None,
    NotTaken,
    TooLarge
}
