namespace Lab.Desktop.Launcher.Resources;

/// <summary>The launcher window's own texts (menus, tray, dialogs). The class name is the file name.</summary>
public sealed class ShellStrings;
