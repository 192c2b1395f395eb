using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json.Nodes;

using Lab.Desktop.Application.EdgeRuntime.Common;

namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

/// <summary>
/// Describes a failure thrown inside a helper process, and rebuilds one on
/// the station's side, so a cancellation still reads as a cancellation and a
/// validation rejection still reads as one. A type that cannot be recreated
/// is reported by name and sentence and nothing else.
/// </summary>
internal static class DriverBridgeFailure
{
  public static JsonObject Describe(Exception failure)
  {
    // Both the outer failure and its innermost cause are sent, so the station can show the root
    // cause under whatever type is rebuilt.
    var root = failure.GetBaseException();

    var description = new JsonObject
    {
      ["type"] = failure.GetType().FullName,
      ["message"] = failure.Message,
      ["baseType"] = root.GetType().FullName,
      ["baseMessage"] = root.Message,
      ["text"] = failure.ToString(),
      ["kind"] = failure is OperationCanceledException
        ? "canceled"
        : failure is ValidationException
          ? "validation"
          : null,
    };

    description["refusal"] = DriverBridgeValues.EncodeRefusal(ThrownWriteRefusal.Of(failure));
    description["setting"] = DriverBridgeValues.EncodeSetting(ThrownEquipmentSetting.Of(failure));

    return description;
  }

  public static Exception Rebuild(JsonObject description, CancellationToken cancellationToken)
  {
    var typeName = (string?)description["type"] ?? typeof(Exception).FullName;
    var message = (string?)description["message"] ?? string.Empty;
    var text = (string?)description["text"] ?? string.Empty;

    var inner = new BridgedDriverException(
      (string?)description["baseType"] ?? typeName,
      (string?)description["baseMessage"] ?? message,
      text,
      null);

    Exception rebuilt = (string?)description["kind"] switch
    {
      // The station's own token is the authority on whether it asked to
      // stop; the helper's report of why it stopped need not agree.
      "canceled" => !cancellationToken.IsCancellationRequested
        ? new OperationCanceledException(message, inner)
        : new OperationCanceledException(message, inner, cancellationToken),
      "validation" => new ValidationException(message, inner),
      _ => Recreate(typeName, message, inner) ?? inner,
    };

    var refusal = DriverBridgeValues.DecodeRefusal(description["refusal"]);
    if (refusal is not null)
    {
      // The refused write and refused setting are attached again, so readers on the station find
      // them the same way as on a local failure.
      ThrownWriteRefusal.Carrying(rebuilt, refusal);
    }

    var setting = DriverBridgeValues.DecodeSetting(description["setting"]);
    if (setting is not null)
    {
      ThrownEquipmentSetting.Carrying(rebuilt, setting);
    }

    return rebuilt;
  }

  private static Exception? Recreate(string typeName, string message, Exception inner)
  {
    // Names with assembly qualifiers or generic arguments are not resolved; only a plain type name
    // is looked up.
    if (typeName.IndexOfAny(new[] { ',', '[' }) >= 0)
    {
      return null;
    }

    var type = Type.GetType(typeName, throwOnError: false);
    if (type is null || !typeof(Exception).IsAssignableFrom(type) || type.IsAbstract)
    {
      return null;
    }

    // Only types with a (message, inner) constructor are recreated, so the helper's text is kept
    // as the inner exception.
    var constructor = type.GetConstructor(new[] { typeof(string), typeof(Exception) });
    if (constructor is null)
    {
      return null;
    }

    try
    {
      return (Exception)constructor.Invoke(new object[] { message, inner });
    }
    catch (TargetInvocationException)
    {
      return null;
    }
  }
}
