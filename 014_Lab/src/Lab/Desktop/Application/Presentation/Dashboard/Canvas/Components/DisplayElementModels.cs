namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// Scalar display formats, the source of an accent (none, a fixed colour or an address), category
/// ordering, and semantic tones from neutral to critical.
/// </summary>
public enum ScalarDisplayFormat
{
    Number = 0,
    Percent = 1,
    Duration = 2,
    Text = 3,
}

public enum AccentSource
{
    None = 0,
    Color = 1,
    Address = 2,
}

public enum CategoricalOrder
{
    Declared = 0,
    Ascending = 1,
    Descending = 2,
}

public enum SemanticTone
{
    Neutral = 0,
    Information = 1,
    Success = 2,
    Caution = 3,
    Critical = 4,
}
