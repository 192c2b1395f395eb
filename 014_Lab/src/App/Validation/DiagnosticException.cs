namespace App.Validation;

/// <summary>
/// An exception that renders as exactly the text it was given.
/// </summary>
internal sealed class DiagnosticException(string text) : Exception
{
    /// <summary>
    /// Replaces the default rendering, which would add the type name and stack trace, so only the
    /// given text appears.
    /// </summary>
    public override string ToString() => text;
}
