/*
 * Holds a value-equal snapshot of the shell's pages, theme, window size, visibility and URL;
 * CurrentPage may be null.
 */
namespace Lab.Desktop.Application.Shell;

public sealed record UiAutomationState(
    string? CurrentPage,
    IReadOnlyList<string> Pages,
    IReadOnlyList<string> PageNames,
    string Theme,
    int WindowWidth,
    int WindowHeight,
    bool IsVisible,
    string ShellUrl);
