namespace Lab.Desktop.Web.Components.Dashboard;

/// <summary>
/// The renderer-neutral presentation state for a diagram anchor.
///
/// <para>
/// <see cref="Description"/> and <see cref="AccentColor"/> are descriptive only. They must be
/// passed to the renderer as plain C# values and must never be read from SVG markup. The
/// accessible label, type marker, private anchor account, names, tag, value, quality and unit
/// remain owned by the reusable symbol surface and <see cref="DashboardAnchorMark"/>.
/// </para>
/// </summary>
public sealed record SymbolAnchorPresentation
{
    /// <summary>
    /// Required so every presentation names the anchor it describes; there is no default identity.
    /// </summary>
    public required string AnchorId { get; init; }

    /// <summary>
    /// An anchor with no explicit state is presented as Free.
    /// </summary>
    public SymbolAnchorVisualState State { get; init; } = SymbolAnchorVisualState.Free;

    /// <summary>Content-author description text. Null or empty means no descriptive paragraph is supplied.</summary>
    public string? Description { get; init; }

    /// <summary>
    /// True only when the anchor itself is non-interactive. This remains separate from the
    /// read-only/view-only surface state, so a read-only surface can still show an interactive,
    /// bindable anchor.
    /// </summary>
    public bool Disabled { get; init; }

    /// <summary>The exact lower-case <c>anchorType</c> of the vocabulary entry bound to this region.</summary>
    public string? TypeKey { get; init; }

    /// <summary>The entry's exact selected marker accent (for example tag=#2b4f81).</summary>
    public string? AccentColor { get; init; }
}
