namespace Lab.Desktop.Application.Services.UserAssets;

<<<<<<< HEAD
/// <summary>Why a vector graphic source was refused (see <see cref="SvgRefusalException"/>).</summary>
=======
/// <summary>Why an SVG upload was refused.</summary>
>>>>>>> appcore
public enum SvgRefusal
{
    Empty,
    TooLarge,
    NotWellFormed,
<<<<<<< HEAD
    InlineEntities,
    UnterminatedDoctype,
    MissingRoot,
    TooManyElements,
    TooManyAttributes,
    DuplicateId,
    PolicyViolated
=======
    MissingRoot,
    InlineEntities,
    UnterminatedDoctype,
    TooManyElements,
    TooManyAttributes,
    DuplicateId,
    PolicyViolated,
>>>>>>> appcore
}
