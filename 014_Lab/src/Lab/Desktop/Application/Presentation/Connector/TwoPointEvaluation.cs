namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial record TwoPointEvaluation
{
    /// <summary>The evaluation can be applied: it holds a correction and no error.</summary>
    public bool CanApply => Error is null && Correction is not null;
}
