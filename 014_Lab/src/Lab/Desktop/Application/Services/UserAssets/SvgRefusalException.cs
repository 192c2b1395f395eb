namespace Lab.Desktop.Application.Services.UserAssets;

/// <summary>
/// Источник, который библиотека векторной графики отказалась читать, <b>с причиной отказа</b>, а не только
/// с её текстом.
/// </summary>
/// <param name="refusal">Причина отказа.</param>
/// <param name="message">Текст сообщения, который читает получатель.</param>
/// <param name="paramName">Имя параметра, к которому относится отказ.</param>
/// <param name="detail">Подробность того же отказа, если она есть.</param>
/// <param name="innerException">Исключение, вызвавшее отказ, если оно было.</param>
public sealed class SvgRefusalException(
    SvgRefusal refusal,
    string message,
    string paramName,
    string? detail = null,
    Exception? innerException = null)
    : ArgumentException(message, paramName, innerException)
{
    /// <summary>Причина отказа.</summary>
    public SvgRefusal Refusal { get; } = refusal;

    /// <summary>Подробность того же отказа; <c>null</c>, когда её нет.</summary>
    public string? Detail { get; } = detail;
}
