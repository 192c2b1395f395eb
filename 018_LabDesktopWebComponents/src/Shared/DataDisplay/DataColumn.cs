using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.DataDisplay;

/// <summary>
/// 数据列组件（DataGrid.Column 的推荐声明方式）。
/// 在 <c>DataGrid</c> 内部使用，向父级注册列定义。
/// </summary>
/// <typeparam name="TItem">数据行类型。</typeparam>
public class DataColumn<TItem> : ComponentBase, IDisposable
{
    /// <summary>列头文本。</summary>
    [Parameter] public string Header { get; set; } = string.Empty;

    /// <summary>排序键委托（启用排序功能的列提供）。</summary>
    [Parameter] public Func<TItem, IComparable?>? SortKey { get; set; }

    /// <summary>列宽 CSS 值。</summary>
    [Parameter] public string? Width { get; set; }

    /// <summary>最小列宽。</summary>
    [Parameter] public string? MinWidth { get; set; }

    /// <summary>自定义单元格内容模板。</summary>
    [Parameter] public RenderFragment<TItem>? CellTemplate { get; set; }

    /// <summary>值选择器（自动显示文本）。</summary>
    [Parameter] public Func<TItem, string?>? TextSelector { get; set; }

    /// <summary>单元格提示（title 属性）。</summary>
    [Parameter] public Func<TItem, string?>? TitleSelector { get; set; }

    /// <summary>单元格自定义 CSS 类。</summary>
    [Parameter] public string? CellClass { get; set; }

    /// <summary>是否靠右对齐（数字列）。</summary>
    [Parameter] public bool AlignEnd { get; set; }

    /// <summary>父级 <see cref="DataGrid{TItem}"/> 的列钩子（由 Cascading 提供）。</summary>
    [CascadingParameter] public IDataGridColumnSink<TItem>? Sink { get; set; }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // This runs once per instance, so later parameter changes are not reported again. The sink
        // receives this object itself, not a copy of its values. Without a cascaded sink, as
        // outside a grid, the column registers nowhere and renders nothing.
        Sink?.Report(this);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The sink is handed the same instance it got in Report, so removal can match on that
        // reference. With no sink, disposing does nothing.
        Sink?.Remove(this);
    }
}
