namespace Lab.Desktop.Application.EdgeRuntime.Common;

/// <summary>
/// The one-line reason a driver failure gives: the message of the exception at its root, on one
/// line, without a trailing full stop (so it reads inside a sentence).
/// </summary>
public static class DriverFailureReason
{
    public static string Of(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        var root = failure.GetBaseException();
        var message = string.IsNullOrWhiteSpace(root.Message) ? failure.Message : root.Message;
        if (string.IsNullOrWhiteSpace(message))
            return root.GetType().Name;

        var line = string.Join(' ', message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return line.TrimEnd('.');
    }
}
