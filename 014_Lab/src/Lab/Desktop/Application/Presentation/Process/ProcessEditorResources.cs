namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>The process editor's string resource. The class name is the file name.</summary>
public sealed class ProcessEditorResources;
