namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>The dashboard editor's tool-pane areas; one shows at a time.</summary>
public enum DashboardEditorArea
{
    /// <summary>Adding symbols and components to the board.</summary>
    Add,

    /// <summary>The properties of the selected components.</summary>
    Properties,

    /// <summary>The dashboard's own settings.</summary>
    Dashboard,

    /// <summary>The ISA points and variables the dashboard shows.</summary>
    Components,
}
