using System;
using System.Collections.Generic;

namespace Lab.Desktop.Application.Presentation.Logic;

/// Какую страницу показывает лист активов: счёт «11–20 из 46» и переход вперёд и назад.
///
/// Счёт и перелистывание идут от того, что видно: страница считается по строкам уже в порядке и
/// пересчитывается от <see cref="Total"/>, а не запоминается вместе с листом.
public sealed class AssetPageCursor
{
    /// <summary>
    /// Default sits in the middle of PageSizeOptions, so a cursor built with it matches a listed
    /// choice.
    /// </summary>
    public const int DefaultPageSize = 48;

    public static readonly IReadOnlyList<int> PageSizeOptions = [24, DefaultPageSize, 96];

    int _pageSize;
    int _page;
    int _total;

    public AssetPageCursor(int pageSize)
    {
        _pageSize = Validated(pageSize);
    }

    /// <summary>
    /// Смена размера оставляет на виду страницу с той строкой, что была на ней первой.
    /// </summary>
    public int PageSize
    {
        get => _pageSize;
        set
        {
            int newPageSize = Validated(value);
            if (newPageSize == _pageSize)
            {
                return;
            }

            // Index of the first row shown before the resize; e.g. page 2 at size 24 is row 48,
            // which at size 96 lands on page 0.
            int firstVisibleIndex = _page * _pageSize;
            _pageSize = newPageSize;
            // Clamped because the row may lie past the end when Total shrank since the last
            // SetTotal.
            _page = Math.Clamp(firstVisibleIndex / newPageSize, 0, PageCount - 1);
        }
    }

    public int Total => _total;

    public int PageIndex => _page;

    /// <summary>
    /// Never below one, so an empty list still has page 0 and Clamp(…, 0, PageCount - 1) keeps a
    /// valid range; 46 rows at 10 give 5 pages.
    /// </summary>
    public int PageCount => Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));

    public bool CanPrevious => _page > 0;

    public bool CanNext => _page < PageCount - 1;

    /// <summary>Номер первой строки на странице, с единицы. 0 — когда строк нет совсем.</summary>
    public int FirstOnPage => _total == 0 ? 0 : _page * PageSize + 1;

    /// <summary>Номер последней строки на странице.</summary>
    public int LastOnPage => _total == 0 ? 0 : Math.Min(FirstOnPage + PageSize - 1, _total);

    /// <summary>
    /// Сколько строк в том, что перелистываем. Меняется от фильтра, а не от страницы, и потому
    /// сама возвращает страницу в пределы: иначе пустая страница с кнопкой «дальше».
    /// </summary>
    public void SetTotal(int total)
    {
        _total = Math.Max(0, total);
        // Pulls the page back when a filter shortens the list; 46 rows on page 4 at size 10,
        // filtered to 12 rows, move to page 1.
        _page = Math.Clamp(_page, 0, PageCount - 1);
    }

    /// <summary>Страница как есть — без сортировки и без сужения порядка.</summary>
    public IReadOnlyList<T> Slice<T>(IReadOnlyList<T> rows)
    {
        // Total is taken from the rows passed in, so the counts always describe the slice just
        // returned.
        SetTotal(rows.Count);
        int start = _page * PageSize;
        // Last page may be short: 46 rows at size 10 leave 6 on page 4.
        int visible = Math.Min(PageSize, _total - start);
        if (visible <= 0)
        {
            return Array.Empty<T>();
        }

        var page = new T[visible];
        for (int i = 0; i < visible; i++)
        {
            page[i] = rows[start + i];
        }

        return page;
    }

    public void First() => _page = 0;

    public void Previous()
    {
        if (CanPrevious)
        {
            _page--;
        }
    }

    public void Next()
    {
        if (CanNext)
        {
            _page++;
        }
    }

    /// <summary>
    /// Переходит на страницу, где показана строка с этим номером.
    /// </summary>
    public void Reveal(int index)
    {
        // Negative indexes are ignored and leave the page unchanged; too large ones land on the
        // last page.
        if (index >= 0)
        {
            _page = Math.Clamp(index / PageSize, 0, PageCount - 1);
        }
    }

    static int Validated(int pageSize)
    {
        if (pageSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pageSize));
        }

        return pageSize;
    }
}
