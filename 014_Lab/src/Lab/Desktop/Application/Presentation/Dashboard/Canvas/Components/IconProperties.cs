/*
 * Immutable settings for an icon component: a default glyph string, a color, a size of 40, and two
 * variable addresses, all replaced through init accessors.
 */
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components
{
    public sealed record IconProperties
    {
        public string Glyph { get; init; } = char.ConvertFromUtf32(0xF123);

        public string Color { get; init; } = "";

        public double Size { get; init; } = 40;

        public string GlyphVariableAddress { get; init; } = "";

        public string ColorVariableAddress { get; init; } = "";
    }
}
