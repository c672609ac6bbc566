/*
 * Holds one row of a page grid: the index of its first page, its column count and the page view
 * models in it. Matches lets a row be kept instead of rebuilt when the pages and the layout are
 * unchanged, comparing pages by reference.
 */
namespace EvidenceStamper.App.ViewModels;

/// <summary>ページを列数どおりに並べて見せる一覧の1行（先頭ページの位置・列数・その行のページ）。</summary>
public sealed class PdfEditPagePreviewRow
{
    public PdfEditPagePreviewRow(int startIndex, int columns, IReadOnlyList<PdfEditPageViewModel> pages)
    {
        StartIndex = startIndex;
        Columns = columns;
        Pages = pages;
    }

    /// <summary>この行の先頭ページの、文書の中での位置（0始まり）。</summary>
    public int StartIndex { get; }

    public int Columns { get; }

    public IReadOnlyList<PdfEditPageViewModel> Pages { get; }

    public bool IsMultiColumn => Columns > 1;

    /// <summary>
    /// <paramref name="pages"/> の <paramref name="start"/> から <paramref name="width"/> 枚を、
    /// 同じ列数で同じページのまま持っているか（作り直さずに使い回せるか）。
    /// </summary>
    public bool Matches(IReadOnlyList<PdfEditPageViewModel> pages, int start, int columns, int width)
    {
        // The bounds check keeps start + width within pages before the loop indexes it; for
        // example, start 4 and width 3 need at least 7 pages.
        if (StartIndex != start || Columns != columns || Pages.Count != width || start + width > pages.Count)
        {
            return false;
        }
        for (var i = 0; i < width; i++)
        {
            if (!ReferenceEquals(Pages[i], pages[start + i]))
            {
                return false;
            }
        }
        return true;
    }
}
