/*
 * Checks name and glyph lookups in the embedded icon catalog. Names match regardless of case, as
 * the lowercase chevronup shows, and a glyph maps back to the very same icon object. An unknown
 * name gives null from Find but an empty glyph from FindGlyph.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

namespace Lab.Tests.Dashboard;

public class FluentIconCatalogTests
{
    [Theory]
    [InlineData("Play")]
    [InlineData("Temperature")]
    [InlineData("AddSquare")]
    [InlineData("chevronup")]
    public void NamesTheProgramUsesAnswerAGlyphOfTheEmbeddedCatalog(string name)
    {
        var icon = FluentIconCatalog.Find(name);

        Assert.NotNull(icon);
        Assert.Equal(name, icon.Name, ignoreCase: true);
        Assert.NotEmpty(FluentIconCatalog.FindGlyph(name));
        Assert.Same(icon, FluentIconCatalog.FindByGlyph(icon.Glyph));
    }

    [Fact]
    public void ANameTheFontLacksAnswersNoGlyph()
    {
        Assert.Null(FluentIconCatalog.Find("NoSuchIconAnywhere"));
        Assert.Empty(FluentIconCatalog.FindGlyph("NoSuchIconAnywhere"));
    }
}
