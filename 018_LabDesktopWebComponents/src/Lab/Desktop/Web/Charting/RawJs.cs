using System.Text.Json;
using System.Text.Json.Serialization;
namespace Lab.Desktop.Web.Charting;

/// <summary>
/// Wraps a C# string so that it is serialized as an unquoted JavaScript fragment
/// when passed to the <see cref="EChartDom"/> as a chart option value.
///
/// Useful for ECharts callback options — e.g.:
/// <code>
///   new RawJs("function(val){ return val.toFixed(2) + '%'; }")
/// </code>
/// The resulting JSON is <c>{"__fn":"function(val){...}"}</c>.
/// In the browser, <c>echart_helper.walkOption</c> detects the <c>__fn</c> marker
/// and reconstructs a native JS function via <c>new Function(...)</c>.
/// </summary>
internal sealed record RawJs(string Code);

/// <summary>
/// Custom <see cref="JsonConverter{T}"/> for <see cref="RawJs"/>.
///
/// Serializes the wrapper as <c>{"__fn":"…"}</c> instead of a quoted string,
/// so the browser's <c>walkOption</c> can unwrap it back to a native JS function.
///
/// **Write-only.** Reading is not supported, which is intentional: charting
/// option objects are always written TO the WebView, never read BACK.
/// </summary>
internal sealed class RawJsConverter : JsonConverter<RawJs>
{
    /// <summary>
    /// Always throws, so deserializing any object graph that holds a RawJs fails instead of
    /// producing a value; the converter only supports the outbound path.
    /// </summary>
    public override RawJs Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => throw new NotSupportedException("RawJs is write-only (option serialization).");

    public override void Write(Utf8JsonWriter writer, RawJs value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // The key must stay "__fn" to match the marker the browser looks for. Code goes through
        // WriteString, so quotes and backslashes in the snippet are JSON-escaped and come back
        // intact after parsing.
        writer.WriteString("__fn", value.Code);
        writer.WriteEndObject();
    }
}
