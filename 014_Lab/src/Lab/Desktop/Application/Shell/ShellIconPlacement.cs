namespace Lab.Desktop.Application.Shell;

/// Where a station's picture is drawn inside its own box — see <see cref="ShellBrand.Fit"/>.
public readonly record struct ShellIconPlacement(double X, double Y, double Width, double Height);
