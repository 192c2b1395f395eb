// Stand-in for QuestPDF: text and image elements, measured and drawn through PDFsharp.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>One run of text in one style; its words come from the page being drawn for page numbers.</summary>
internal sealed class TextSpan(Func<RenderContext, string> text)
{
    public Func<RenderContext, string> Text { get; } = text;

    public Func<TextStyle, TextStyle> StyleChange { get; set; } = style => style;
}

/// <summary>Spans of text wrapped at word ends into lines, the lines' baselines set by their tallest span.</summary>
internal sealed class TextBlock : Element
{
    public List<TextSpan> Spans { get; } = [];

    public Func<TextStyle, TextStyle> StyleChange { get; set; } = style => style;

    public override double Width(RenderContext context, TextStyle style, double? height) =>
        Lines(context, style, double.PositiveInfinity).Select(line => line.Width).DefaultIfEmpty(0).Max();

    public override double Height(RenderContext context, TextStyle style, double width) =>
        Lines(context, style, width).Sum(line => line.Height);

    public override void Draw(RenderContext context, TextStyle style, XRect box)
    {
        double y = box.Y;
        foreach (var line in Lines(context, style, box.Width))
        {
            double x = box.X;
            foreach (var (text, font, brush, width) in line.Words)
            {
                context.Graphics.DrawString(text, font, brush, x, y + line.Ascent, XStringFormats.BaseLineLeft);
                x += width;
            }

            y += line.Height;
        }
    }

    private sealed class Line
    {
        public List<(string Text, XFont Font, XBrush Brush, double Width)> Words { get; } = [];

        public double Width { get; set; }

        public double Height { get; set; }

        public double Ascent { get; set; }
    }

    private List<Line> Lines(RenderContext context, TextStyle style, double width)
    {
        var block = StyleChange(style);
        var lines = new List<Line>();
        var line = new Line();
        void Close(XFont font)
        {
            // An empty line still takes the height of the font it would be written in.
            if (line.Words.Count == 0)
            {
                line.Height = context.LineHeight(font);
                line.Ascent = context.Ascent(font);
            }

            // Spaces at the end of a line take no room.
            while (line.Words.Count > 0 && string.IsNullOrWhiteSpace(line.Words[^1].Text))
            {
                line.Width -= line.Words[^1].Width;
                line.Words.RemoveAt(line.Words.Count - 1);
            }

            lines.Add(line);
            line = new Line();
        }

        XFont? last = null;
        foreach (var span in Spans)
        {
            var spanStyle = span.StyleChange(block);
            var font = context.Font(spanStyle);
            var brush = RenderContext.Brush(spanStyle.Color);
            last = font;
            string[] paragraphs = span.Text(context).Replace("\r\n", "\n").Split('\n');
            for (int index = 0; index < paragraphs.Length; index++)
            {
                if (index > 0)
                {
                    Close(font);
                }

                foreach (string word in Words(paragraphs[index]))
                {
                    double wordWidth = context.Measure(word, font);
                    bool space = string.IsNullOrWhiteSpace(word);
                    if (line.Width + wordWidth > width + Tolerance && line.Words.Count > 0 && !space)
                    {
                        Close(font);
                    }

                    if (space && line.Words.Count == 0 && lines.Count > 0)
                    {
                        continue;
                    }

                    line.Words.Add((word, font, brush, wordWidth));
                    line.Width += wordWidth;
                    line.Height = Math.Max(line.Height, context.LineHeight(font));
                    line.Ascent = Math.Max(line.Ascent, context.Ascent(font));
                }
            }
        }

        if (line.Words.Count > 0 || lines.Count == 0)
        {
            Close(last ?? context.Font(block));
        }

        return lines;
    }

    /// <summary>The words of the text and the runs of spaces between them, in order.</summary>
    private static IEnumerable<string> Words(string text)
    {
        int start = 0;
        for (int index = 1; index <= text.Length; index++)
        {
            if (index == text.Length || char.IsWhiteSpace(text[index]) != char.IsWhiteSpace(text[start]))
            {
                yield return text[start..index];
                start = index;
            }
        }
    }
}

/// <summary>A PNG or JPEG image, kept to its proportions inside the box it is given.</summary>
internal sealed class ImageElement(byte[] bytes) : Element
{
    public bool FitHeight { get; set; }

    public override double Width(RenderContext context, TextStyle style, double? height)
    {
        var image = context.Image(this, bytes);
        return height is { } h && FitHeight ? h * Aspect(image) : image.PointWidth;
    }

    public override double Height(RenderContext context, TextStyle style, double width) => width / Aspect(context.Image(this, bytes));

    public override void Draw(RenderContext context, TextStyle style, XRect box)
    {
        var image = context.Image(this, bytes);
        double width = box.Width;
        double height = width / Aspect(image);
        if (height > box.Height)
        {
            height = box.Height;
            width = height * Aspect(image);
        }

        context.Graphics.DrawImage(image, box.X, box.Y, width, height);
    }

    private static double Aspect(XImage image) => image.PixelHeight == 0 ? 1 : (double)image.PixelWidth / image.PixelHeight;
}
