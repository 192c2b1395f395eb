namespace Lab.Desktop.Web.Components.Dashboard;

/// <summary>
/// How a symbol's connection anchor is shown. The states combine (an occupied anchor whose
/// network has no connection type is also incompatible); each set flag adds its own class and is
/// read out in this order.
/// </summary>
[Flags]
public enum SymbolAnchorVisualState
{
    None = 0,
    /// <summary>Nothing is connected to the anchor.</summary>
    Free = 1,
    /// <summary>The anchor is the one being connected or pointed at now.</summary>
    Active = 2,
    /// <summary>The connection being drawn may end at this anchor.</summary>
    Compatible = 4,
    /// <summary>A connection already holds the anchor.</summary>
    Occupied = 8,
    /// <summary>The connection holds the anchor against its type.</summary>
    Forced = 16,
    /// <summary>The anchor's type does not fit the connection.</summary>
    Incompatible = 32
}
