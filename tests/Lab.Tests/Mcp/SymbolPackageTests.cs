/*
 * Imports a minimal symbol package through the package serializer, serializes it again and imports
 * the result, then checks that nothing changed. It also checks that terminals whose internal path
 * breaks the contract are refused with ArgumentException. A bare SVG file is taken in as
 * visual-only artwork, with its script stripped and its name taken from the file. Package builds
 * the JSON text, and only the terminal's internal path varies between cases.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

namespace Lab.Tests.Mcp;

/// <summary>The portable symbol the symbol tools and the Logic page import and export.</summary>
public sealed class SymbolPackageTests
{
    // The contract's own minimal package: a tank whose fill follows a value, with one liquid inlet.
    private static string Package(string internalPath = "[ { \"x\": 20, \"y\": 50 } ]") => $$"""
        {
          "$schema": "https://ganterlab.example/schemas/fentatia-symbol-v2.schema.json",
          "format": "fentatia-symbol",
          "version": 2,
          "name": "Tank",
          "svg": "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 100\"><rect id=\"body\" x=\"20\" y=\"20\" width=\"60\" height=\"60\" rx=\"6\" fill=\"var(--color-symbol-off)\"/></svg>",
          "viewBox": "0 0 100 100",
          "fit": "contain",
          "footprint": { "width": 4, "height": 4 },
          "slots": [
            { "name": "level", "elementId": "body", "kind": "fill", "inMin": 0, "inMax": 100, "outMin": 0, "outMax": 100, "onColor": "var(--color-success)", "offColor": "var(--color-symbol-off)" }
          ],
          "typeConfigurations": [],
          "terminals": [
            { "anchorId": "left-50", "role": "input", "type": "liquid", "direction": "west", "internalPath": {{internalPath}} }
          ],
          "suggestions": []
        }
        """;

    [Fact]
    public void The_contract_package_imports_and_exports_to_a_package_that_imports_the_same()
    {
        // The first argument is a file name. With JSON content it does not supply the name, which
        // comes from the package's "name" field.
        var imported = FentatiaSymbolPackageSerializer.Import("tank.fentatia-symbol.json", Package());

        Assert.Equal("Tank", imported.Name);
        Assert.Equal(SymbolBindKind.Fill, Assert.Single(imported.Definition.Slots).Kind);
        Assert.Equal(SymbolTerminalRole.Input, Assert.Single(imported.Definition.Terminals).Role);

        // The exported text is imported again under a different file name. Both definitions are
        // compared by their own serialized form, so every slot and terminal field counts without a
        // property-by-property check.
        var again = FentatiaSymbolPackageSerializer.Import("other", FentatiaSymbolPackageSerializer.Serialize("Tank", imported.Definition));
        Assert.Equal(SymbolAssetDefinition.Serialize(imported.Definition), SymbolAssetDefinition.Serialize(again.Definition));
    }

    /// <summary>
    /// Each case changes only the terminal's path, and the whole import must fail with
    /// ArgumentException rather than load a partial symbol.
    /// </summary>
    [Theory]
    [InlineData("[ { \"x\": 40, \"y\": 60 } ]")] // neither horizontal, vertical nor 45°
    [InlineData("[ { \"x\": 120, \"y\": 50 } ]")] // outside the viewBox
    [InlineData("[]")] // no point
    public void A_package_terminal_whose_path_breaks_the_contract_is_refused(string internalPath) =>
        Assert.Throws<ArgumentException>(() => FentatiaSymbolPackageSerializer.Import("tank", Package(internalPath)));

    [Fact]
    public void Raw_svg_is_repaired_into_visual_only_artwork_named_after_its_file()
    {
        // The content is raw SVG, not a package, so the name is the file name without its
        // extension: "Valve.svg" gives "Valve".
        var imported = FentatiaSymbolPackageSerializer.Import("Valve.svg",
            "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 10 10\"><script>alert(1)</script><rect id=\"a\" width=\"10\" height=\"10\"/></svg>");

        Assert.Equal("Valve", imported.Name);
        // Removing the script is reported as a sanitization warning, not dropped silently.
        Assert.NotEmpty(imported.SanitizationWarnings);
        Assert.DoesNotContain("script", imported.Definition.Svg);
        // Raw artwork carries no terminals, so the symbol is visual only.
        Assert.Empty(imported.Definition.Terminals);
    }
}
