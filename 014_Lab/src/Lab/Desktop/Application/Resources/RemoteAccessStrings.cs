namespace Lab.Desktop.Application.Resources;

/// <summary>One class per Razor resource. The class name is the file name.</summary>
public sealed class RemoteAccessStrings;
