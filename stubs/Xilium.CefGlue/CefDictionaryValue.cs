// Stand-in for Xilium.CefGlue: the dictionary value passed as DevTools method parameters.
namespace Xilium.CefGlue;

public sealed class CefDictionaryValue : IDisposable
{
    private readonly Dictionary<string, object> _values = new(StringComparer.Ordinal);
    private bool _disposed;

    private CefDictionaryValue()
    {
    }

    public static CefDictionaryValue Create() => new();

    public bool SetBool(string key, bool value) => Set(key, value);

    public bool SetDouble(string key, double value) => Set(key, value);

    public bool SetString(string key, string value) => Set(key, value);

    public bool SetDictionary(string key, CefDictionaryValue value) => Set(key, value);

    public void Dispose()
    {
        _disposed = true;
        _values.Clear();
    }

    /// <summary>Sets the key's value; false once the dictionary is disposed.</summary>
    private bool Set(string key, object value)
    {
        if (_disposed)
        {
            return false;
        }

        _values[key] = value;
        return true;
    }
}
