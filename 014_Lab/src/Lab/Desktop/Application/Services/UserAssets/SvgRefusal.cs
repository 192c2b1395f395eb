namespace Lab.Desktop.Application.Services.UserAssets;

/// <summary>Why an SVG upload was refused.</summary>
public enum SvgRefusal
{
    Empty,
    TooLarge,
    NotWellFormed,
    MissingRoot,
    InlineEntities,
    UnterminatedDoctype,
    TooManyElements,
    TooManyAttributes,
    DuplicateId,
    PolicyViolated,
}
