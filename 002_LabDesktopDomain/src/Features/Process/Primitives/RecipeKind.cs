namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The mode a recipe belongs to at model compatibility validation (milestone
/// 6): a temporal-mode procedure accepts only temporal-kind recipes, an
/// instant-mode procedure only instant-kind ones.
/// </summary>
public enum RecipeKind
{
    /// <summary>
    /// The recipe kind must match the procedure mode.
    /// </summary>
    Instant,
    Temporal,
}
