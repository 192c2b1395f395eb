/*
 * Keeps an ordered list of render fragments keyed by token and raises Changed after each insert,
 * replacement or removal.
 */
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Shared.Surfaces;

/// <summary>Overlay registry. Callers add and remove tokenized surfaces, which one layer draws.</summary>
public sealed class PopupRegistry
{
    private readonly List<KeyValuePair<string, RenderFragment>> _surfaces = new();

    public IReadOnlyList<KeyValuePair<string, RenderFragment>> Surfaces => _surfaces;

    public event Action? Changed;

    /// <summary>
    /// An existing token is replaced in place and keeps its position. With [a, b], Set("a") leaves
    /// the order a, b, while Set("c") appends to give a, b, c. Tokens compare ordinally, so case
    /// matters.
    /// </summary>
    public void Set(string token, RenderFragment content)
    {
        for (int i = 0; i < _surfaces.Count; i++)
        {
            if (string.Equals(_surfaces[i].Key, token, StringComparison.Ordinal))
            {
                _surfaces[i] = new KeyValuePair<string, RenderFragment>(token, content);
                Changed?.Invoke();

                return;
            }
        }

        _surfaces.Add(new KeyValuePair<string, RenderFragment>(token, content));
        Changed?.Invoke();
    }

    /// <summary>
    /// An unknown token changes nothing and raises no event.
    /// </summary>
    public void Remove(string token)
    {
        for (int i = 0; i < _surfaces.Count; i++)
        {
            if (string.Equals(_surfaces[i].Key, token, StringComparison.Ordinal))
            {
                _surfaces.RemoveAt(i);
                Changed?.Invoke();

                return;
            }
        }
    }
}
