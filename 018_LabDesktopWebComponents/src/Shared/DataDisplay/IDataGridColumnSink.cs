namespace Lab.Desktop.Web.Components.Shared.DataDisplay;

/// <summary>
/// What a <see cref="DataColumn{TItem}"/> reports to the grid it sits in: the grid cascades itself
/// under this seam, and each column announces itself on render and withdraws when disposed.
/// </summary>
public interface IDataGridColumnSink<TItem>
{
    void Report(DataColumn<TItem> column);

    void Remove(DataColumn<TItem> column);
}
