namespace Lab.Desktop.Application.Services.UserAssets;

/// <summary>Why a vector graphic source was refused (see <see cref="SvgRefusalException"/>).</summary>
public enum SvgRefusal
{
    Empty,
    TooLarge,
    NotWellFormed,
    InlineEntities,
    UnterminatedDoctype,
    MissingRoot,
    TooManyElements,
    TooManyAttributes,
    DuplicateId,
    PolicyViolated
}
