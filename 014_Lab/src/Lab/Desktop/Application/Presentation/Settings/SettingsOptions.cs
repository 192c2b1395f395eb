using Lab.Desktop.Domain.Features.Feedback.Primitives;
namespace Lab.Desktop.Application.Presentation.Settings;

/// <summary>
/// Label is the shown text and Value the item the picker hands back.
/// </summary>
public sealed record EnumOption<T>(string Label, T Value);

/// <summary>A report type as the picker reads it: the name, what it is about, and its feedback kind.</summary>
public sealed record ReportTypeOption(string Label, string Hint, FeedbackKind Kind);
