namespace Lab.Desktop.Application.Presentation.Logic;

/// Презентационное представление иконки логики в сетке дерева. Сюда втекают и данные стан́ции,
/// и черновик из открытой правки, так что `/logic/icons` рисуется одинаково.
public sealed record IconRow(
    System.Guid   Id,    //   стан́ция отзывается по Id, а не по имени: имя может дрогнуть до её ответа
    string        Name,
    string        Value, //   всегда текст
    bool          IsSystem,
    string        Address,
    System.Collections.Generic.IReadOnlyList<string> Tags);
