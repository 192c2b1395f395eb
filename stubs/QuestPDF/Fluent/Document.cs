// Stand-in for QuestPDF: the document, its pages, and the PDF it is written to through PDFsharp. The content of a
// page runs onto as many pages as it needs, each with the page's header and footer.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = [];

    private Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    internal void AddPage(PageDescriptor page) => _pages.Add(page);

    /// <summary>Lays the document out and writes it to the file as PDF.</summary>
    public void GeneratePdf(string filePath)
    {
        var size = _pages.Count == 0 ? Helpers.PageSizes.A4 : _pages[0].PageSize;
        using var measure = XGraphics.CreateMeasureContext(new XSize(size.Width, size.Height), XGraphicsUnit.Point, XPageDirection.Downwards);
        var context = new RenderContext(measure);

        // The content is cut into pages first, so the page count is known when page numbers are written.
        var sheets = new List<(PageDescriptor Page, Element Content)>();
        foreach (var page in _pages)
        {
            var style = page.StyleChange(TextStyle.Default);
            var (width, available) = ContentArea(context, page, style);
            Element? rest = page.ContentSlot;
            bool any = false;
            while (rest is not null)
            {
                var (first, next) = rest.Split(context, style, width, available, force: false);
                if (first is null)
                {
                    (first, next) = rest.Split(context, style, width, available, force: true);
                }

                sheets.Add((page, first!));
                rest = next;
                any = true;
            }

            if (!any)
            {
                sheets.Add((page, page.ContentSlot));
            }
        }

        using var pdf = new PdfDocument();
        context.TotalPages = sheets.Count;
        for (int index = 0; index < sheets.Count; index++)
        {
            var (page, content) = sheets[index];
            var style = page.StyleChange(TextStyle.Default);
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
            pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            context.Graphics = graphics;
            context.PageNumber = index + 1;

            double margin = page.MarginSize;
            double width = page.PageSize.Width - 2 * margin;
            double header = page.HeaderSlot.Height(context, style, width);
            double footer = page.FooterSlot.Height(context, style, width);
            page.HeaderSlot.Draw(context, style, new XRect(margin, margin, width, header));
            content.Draw(context, style, new XRect(margin, margin + header, width, Math.Max(0, page.PageSize.Height - 2 * margin - header - footer)));
            page.FooterSlot.Draw(context, style, new XRect(margin, page.PageSize.Height - margin - footer, width, footer));
        }

        context.Graphics = measure;
        pdf.Save(filePath);
    }

    private static (double Width, double Available) ContentArea(RenderContext context, PageDescriptor page, TextStyle style)
    {
        double margin = page.MarginSize;
        double width = page.PageSize.Width - 2 * margin;
        double header = page.HeaderSlot.Height(context, style, width);
        double footer = page.FooterSlot.Height(context, style, width);
        return (width, Math.Max(1, page.PageSize.Height - 2 * margin - header - footer));
    }
}

public static class DocumentContainerExtensions
{
    /// <summary>Adds a page set: one page description, its content running onto as many pages as it needs.</summary>
    public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((Document)container).AddPage(page);
    }
}
