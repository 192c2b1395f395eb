namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// Kinds of input entry, how sample retention is bounded, and duration units; Seconds, not
/// Milliseconds, is the zero default.
/// </summary>
public enum InputEntryKind
{
    Text = 0,
    WholeNumber = 1,
    DecimalNumber = 2,
    Flag = 3,
}

public enum SampleRetentionMode
{
    Window = 0,
    Duration = 1,
    Samples = 2,
}

public enum DurationUnit
{
    Seconds = 0,
    Milliseconds = 1,
    Minutes = 2,
}
