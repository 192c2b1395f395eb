/*
 * Maps each process-navigator node kind to a glyph string from Shell.NodeGlyphs through one
 * stateless switch. A category's folder and its items usually share one glyph, and some glyphs are
 * reused across categories: PrintersFolder takes the label-template glyph, and UnitView,
 * ViewsFolder and ModelView all take the commands glyph.
 */
namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>O glifo de cada tipo de nó do navegador de processo.</summary>
public static class ProcessGlyphs
{
    /// <summary>O glifo de cada tipo de nó; vazio para os demais.</summary>
    public static string ForKind(ProcessNodeKind kind)
    {
        // No kind appears in two arms, so the order of the arms does not change any result. A kind
        // with no arm falls to the discard and gets an empty string, so callers must accept an
        // empty glyph; a new kind shows no glyph until it gets an arm here. The Folder nodes that
        // ProcessFolderNodes builds from path segments get the generic folder glyph.
        return kind switch
        {
            ProcessNodeKind.ModelsRoot or ProcessNodeKind.Model => Shell.NodeGlyphs.Model,
            ProcessNodeKind.TemplatesRoot => Shell.NodeGlyphs.Templates,
            ProcessNodeKind.ReportsFolder or ProcessNodeKind.Report => Shell.NodeGlyphs.Report,
            ProcessNodeKind.LabelsFolder or ProcessNodeKind.Label => Shell.NodeGlyphs.LabelTemplate,
            ProcessNodeKind.HistoriesRoot => Shell.NodeGlyphs.Histories,
            ProcessNodeKind.Folder => Shell.NodeGlyphs.Folder,
            ProcessNodeKind.DefinitionFolder => Shell.NodeGlyphs.Definition,
            ProcessNodeKind.VisualizationFolder => Shell.NodeGlyphs.Screen,
            ProcessNodeKind.SetupFolder => Shell.NodeGlyphs.Setup,
            ProcessNodeKind.OperateFolder => Shell.NodeGlyphs.Commands,
            ProcessNodeKind.ChannelsFolder => Shell.NodeGlyphs.Channels,
            ProcessNodeKind.AliasesFolder or ProcessNodeKind.AliasSet => Shell.NodeGlyphs.Aliases,
            ProcessNodeKind.MetadataFolder => Shell.NodeGlyphs.Metadata,
            ProcessNodeKind.Unit => Shell.NodeGlyphs.Unit,
            ProcessNodeKind.AutomationFolder => Shell.NodeGlyphs.Automation,
            ProcessNodeKind.ProductivityFolder => Shell.NodeGlyphs.Productivity,
            ProcessNodeKind.PrintersFolder => Shell.NodeGlyphs.LabelTemplate,
            ProcessNodeKind.UnitView => Shell.NodeGlyphs.Commands,
            ProcessNodeKind.UnitScreen => Shell.NodeGlyphs.Screen,
            ProcessNodeKind.ProceduresFolder or ProcessNodeKind.Procedure => Shell.NodeGlyphs.Procedure,
            ProcessNodeKind.DatalogsFolder or ProcessNodeKind.Datalog => Shell.NodeGlyphs.Datalog,
            ProcessNodeKind.ViewsFolder or ProcessNodeKind.ModelView => Shell.NodeGlyphs.Commands,
            ProcessNodeKind.ModelScreensFolder => Shell.NodeGlyphs.ContentView,
            ProcessNodeKind.ModelScreen => Shell.NodeGlyphs.Screen,
            ProcessNodeKind.RecipesFolder or ProcessNodeKind.Recipe => Shell.NodeGlyphs.Recipe,
            ProcessNodeKind.EvaluationsFolder or ProcessNodeKind.Evaluation => Shell.NodeGlyphs.Evaluation,
            ProcessNodeKind.OccurrencesFolder or ProcessNodeKind.Occurrence => Shell.NodeGlyphs.Occurrence,
            ProcessNodeKind.ActionsFolder or ProcessNodeKind.Action => Shell.NodeGlyphs.Action,
            _ => string.Empty,
        };
    }
}
