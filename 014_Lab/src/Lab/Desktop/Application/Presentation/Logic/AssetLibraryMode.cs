/*
 * Asset library screen modes, plus an All/System/Mine origin filter.
 */
namespace Lab.Desktop.Application.Presentation.Logic;

public enum AssetLibraryMode
{
    Browse,
    Detail,
    Create,
    Edit
}

public enum AssetOrigin
{
    All,
    System,
    Mine
}
