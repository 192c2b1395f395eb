using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;

namespace Lab.Desktop.Domain.Features.Process;

/// <summary>
/// A caller handed a work order an engine must refuse, naming the command parameter
/// that carried it.
/// </summary>
/// <remarks>
/// <para>
/// An <see cref="ArgumentException"/>, since the value really was an argument:
/// <c>paramName</c> names the command parameter whose bytes are at fault, and the value
/// is copied into <see cref="Refusal"/> whole so a dispatcher maps it to its wire shape
/// without reconstructing it from the sentence — the sentence is English, the
/// <see cref="Refusal"/> value is the contract.
/// </para>
/// </remarks>
public sealed class ProcessInputRefusalException : ArgumentException, IProcedureRefusal
{
  /// <summary>
  /// paramName is required here but nullable on the inner-exception overload, so a wrapping caller
  /// may omit it.
  /// </summary>
  public ProcessInputRefusalException(ProcedureRefusal refusal, string paramName)
      : base(EnglishSentence(refusal), paramName)
  {
    this.Refusal = refusal;
  }

  public ProcessInputRefusalException(ProcedureRefusal refusal, string? paramName, Exception innerException)
      : base(EnglishSentence(refusal), paramName, innerException)
  {
    this.Refusal = refusal;
  }

  public ProcedureRefusal Refusal { get; }

  /// <returns>The English sentence <paramref name="refusal"/> carries.</returns>
  private static string EnglishSentence(ProcedureRefusal refusal)
  {
    // Evaluated in the base-constructor call, so null is rejected before the ArgumentException
    // base is built.
    ArgumentNullException.ThrowIfNull(refusal);
    return refusal.ToString();
  }
}
