using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;

namespace Lab.Desktop.Domain.Features.Process;

/// <summary>
/// A configured process definition is invalid.
/// </summary>
/// <remarks>
/// Also an <see cref="InvalidOperationException"/>: the process is application state,
/// not an argument — these throw from mutators and validators that run under no caller's
/// argument, usually on definitions a user authored in the UI.
/// </remarks>
public sealed class ProcessConfigurationException : InvalidOperationException, IProcedureRefusal
{
  /// <summary>
  /// Keeps the refusal object whole beside the sentence so a handler reads the structured value,
  /// not the English text.
  /// </summary>
  public ProcessConfigurationException(ProcedureRefusal refusal)
      : base(EnglishSentence(refusal))
  {
    this.Refusal = refusal;
  }

  public ProcessConfigurationException(ProcedureRefusal refusal, Exception innerException)
      : base(EnglishSentence(refusal), innerException)
  {
    this.Refusal = refusal;
  }

  public ProcedureRefusal Refusal { get; }

  /// <returns>The English sentence <paramref name="refusal"/> carries.</returns>
  private static string EnglishSentence(ProcedureRefusal refusal)
  {
    // Runs inside the base-constructor argument, so a null refusal throws before the exception
    // object is built.
    ArgumentNullException.ThrowIfNull(refusal);
    return refusal.ToString();
  }
}
