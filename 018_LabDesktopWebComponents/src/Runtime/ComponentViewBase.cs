using System.ComponentModel;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// The base of every view that projects one dashboard component. The canvas hands the view model
/// over as <see cref="Vm"/>; the view re-renders whenever the view model reports a change, so a
/// live reading redraws only the view that shows it.
/// </summary>
public abstract class ComponentViewBase<TViewModel> : ComponentBase, IDisposable
    where TViewModel : ComponentViewModel
{
    private TViewModel? _observed;

    [Parameter, EditorRequired] public TViewModel Vm { get; set; } = null!;

    /// <summary>The view model under the name the views' markup reads it by.</summary>
    protected TViewModel Model => Vm;

    protected override void OnParametersSet()
    {
        if (ReferenceEquals(_observed, Vm))
        {
            return;
        }

        if (_observed is not null)
        {
            _observed.PropertyChanged -= OnViewModelChanged;
        }

        _observed = Vm;
        if (_observed is not null)
        {
            _observed.PropertyChanged += OnViewModelChanged;
        }
    }

    /// <summary>A view model may change off the renderer's thread, so the render is marshalled.</summary>
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e) => _ = InvokeAsync(StateHasChanged);

    public virtual void Dispose()
    {
        if (_observed is not null)
        {
            _observed.PropertyChanged -= OnViewModelChanged;
            _observed = null;
        }
    }
}
