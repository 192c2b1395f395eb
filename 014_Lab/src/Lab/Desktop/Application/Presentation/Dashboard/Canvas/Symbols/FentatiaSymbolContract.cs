/*
 * Holds the symbol import contract as compile-time text and builds three consumer-facing strings
 * from it. Description is the shared body. ValidateToolDescription, ImportToolDescription and
 * ChatInstruction each put their own lead text in front of it, and the chat instruction also adds
 * closing text after it. Every piece is a const joined with +, so the compiler folds each result
 * into one constant. An edit to Description therefore reaches all three strings with no runtime
 * work and no call order to respect. Nothing in this class parses or enforces the contract; the
 * text only describes it to whoever reads it.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

/// <summary>
/// The chat-pasteable Fentatia symbol contract (v2 package schema) and its two tool descriptions.
/// </summary>
public static class FentatiaSymbolContract
{
    /// <summary>
    /// This is a C# raw string literal, so the indentation of the closing quotes is stripped from
    /// every line. Each content line must be indented at least that far or the file will not
    /// compile, and any deeper indentation stays in the text, which keeps the nested list and JSON
    /// layout. Quotes and backslashes are taken literally, which is why the embedded example keeps
    /// \" inside its svg value: the reader sees a valid JSON escape, not a C# one. Its figures (16
    /// anchors, eight connection types, 512 KB, 4096 elements, footprint 1..24 by 1..12) are plain
    /// prose, not constants any code can read.
    /// </summary>
    public const string Description = """
        FENTATIA SYMBOL — public v2 package contract.

        A Fentatia symbol is static SVG artwork plus safe, declarative Fentatia bindings and typed
        connection terminals. Fentatia Lab owns every value mapping and animation; the SVG itself never
        runs scripts, event handlers, embedded animation or network requests.

        TWO ACCEPTED INPUTS (auto-detected from the content):
        - Raw SVG (content begins with "<"): imported as VISUAL-ONLY artwork — 0 connection terminals
          and no slots. Give elements stable id attributes so they can be bound in the app later.
        - A .fentatia-symbol.json v2 package (content begins with "{"): the full contract below. Prefer
          this to ship slots and terminals with the symbol.

        PACKAGE ENVELOPE (every field required; the three arrays may be empty []):
          "$schema": "https://ganterlab.example/schemas/fentatia-symbol-v2.schema.json"
          "format": "fentatia-symbol"
          "version": 2
          "name": string
          "svg": sanitized static SVG whose root element carries a matching viewBox
          "viewBox": "minX minY width height" — four finite numbers, width>0, height>0, EXACTLY equal
                     to the SVG root viewBox
          "fit": contain | stretch | stretch-x | stretch-y  (how artwork fills the dashboard cell)
          "footprint": { "width": 1..24, "height": 1..12 }  — suggested dashboard cells
          "slots": [ ... ]              — animation/presentation declarations
          "typeConfigurations": [ ... ] — shared terminal type choices
          "terminals": [ ... ]          — up to 16 connection terminals
          "suggestions": [ ... ]        — ordered authored compositions

        GLOBAL ANCHORS — the fixed 16-position perimeter catalog. A terminal stores only its anchorId;
        the coordinates below are normalized fractions (x, y) of the viewBox and are never repeated in
        the package:
          top-left (0,0), top-25 (0.25,0), top-50 (0.5,0), top-75 (0.75,0), top-right (1,0),
          right-25 (1,0.25), right-50 (1,0.5), right-75 (1,0.75),
          bottom-right (1,1), bottom-75 (0.75,1), bottom-50 (0.5,1), bottom-25 (0.25,1),
          bottom-left (0,1), left-75 (0,0.75), left-50 (0,0.5), left-25 (0,0.25).

        CONNECTION TYPES — the eight stable ids: liquid, gas, air-duct, electrical, signal, network,
        material, mechanical-shaft.

        SLOTS — each: { "name": safe identifier (starts with a letter/_ then letters/digits/_/.:-,
        unique across slots), "elementId": an existing SVG element id, "kind": one of
        rotate | opacity | fill | visible | text | translate | scale | stroke | spin | spinEnabled |
        fillColor | strokeColor | strokeWidth, "inMin","inMax","outMin","outMax": finite numbers
        mapping input to output, optional "outMinSecondary","outMaxSecondary": Translate/Scale ONLY,
        supply both or neither, "onColor","offColor": safe paints }. rotate/spin/scale require the
        target element to carry data-fentatia-pivot="x y". text targets <text>/<tspan>; fill/fillColor
        target fillable shapes. One element takes at most one slot per channel (fill, stroke, ...).

        THEME (light/dark) — ship ONE artwork that adapts by referencing theme tokens for paints:
        var(--color-<name>), e.g. var(--color-success) and var(--color-symbol-off). Do not ship two
        artworks; theme tokens (and hex / CSS-named colors) are the only safe dynamic paints.

        TYPE CONFIGURATIONS — each: { "id": stable key (lowercase letters/digits with single dashes,
        starting alphanumeric), "name": string, "allowedTypes": nonempty unique list of connection
        types, "defaultType": one of allowedTypes }.

        TERMINALS (at most 16; each anchor used at most once) — each: { "anchorId": a catalog id,
        "role": input | output | bidirectional, EXACTLY ONE of "type": a connection type OR
        "typeConfiguration": a typeConfigurations id, "direction": north | east | south | west,
        "internalPath": [ {"x","y"}, ... ] absolute viewBox points (at least one). The implicit start
        is the anchor mapped into the viewBox — do NOT repeat it as the first point. Every segment
        stays inside the viewBox, has nonzero length and is horizontal, vertical or exactly 45°;
        consecutive segments turn by at most 90°. } A terminal is all-or-nothing: omit it rather than
        declaring it partially. A raw-SVG import always yields zero terminals.

        SUGGESTIONS — each: { "sourceAnchorId": one of this symbol's terminal anchors,
        "targetSymbol": "system:<key>" (a portable package may target only a system symbol),
        "targetAnchorId": a catalog id, "targetRotationDegrees": 0 | 90 | 180 | 270,
        "targetFlipHorizontal": bool, "targetFlipVertical": bool, optional "connectionType": required
        unless both endpoints share one fixed type }.

        SANITIZER LIMITS: SVG at most 512 KB and at most 4096 elements; only inert SVG (shapes, text,
        gradients, masks, clips, markers, patterns); NO <script>/<style>/<foreignObject>, NO event
        handlers, NO external or data:/file:/http(s) URLs — only internal url(#id) and href="#id"
        references. A raw-SVG import repairs by removing unsafe items and reports what it removed; a
        package is strict and is rejected instead of repaired.

        MINIMAL VALID PACKAGE (a tank body whose fill follows a value, with one liquid inlet):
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
            { "anchorId": "left-50", "role": "input", "type": "liquid", "direction": "west", "internalPath": [ { "x": 20, "y": 50 } ] }
          ],
          "suggestions": []
        }
        """;

    /// <summary>
    /// This is the lead paragraph for the dry-run validation tool, followed by the full contract.
    /// This part is an ordinary string, so \n\n are real escapes that leave exactly one blank line
    /// between the lead and the contract. The backticks around content and name are literal
    /// characters. It names symbol_import and tells callers to run this tool first, and
    /// ImportToolDescription names this tool back as symbol_validate, so renaming either tool means
    /// editing both strings. The result fields it lists (ok, errors, sanitizer warnings, notes,
    /// summary) are only described here, so the wording must follow any change to what the tool
    /// returns.
    /// </summary>
    public const string ValidateToolDescription = "Validates inline symbol content WITHOUT persisting it (a dry run): runs the exact import used by symbol_import and the manual UI import, and returns ok plus any errors, sanitizer warnings (markup that was removed), informational notes (nothing was removed for these) and a summary of what was recognized (name, viewBox, fit, footprint, slots, terminals, typeConfigurations, suggestions). Pass raw SVG or a v2 package as `content`; an optional `name` overrides the package/derived name. Use this first to confirm a symbol is valid before importing it.\n\n" + Description;

    /// <summary>
    /// This is the lead paragraph for the import tool, joined to the contract with the same \n\n
    /// separator as the validation text, so the contract block reads identically after either lead.
    /// It tells callers that each call creates a new asset referenced as user:&lt;guid&gt;, that a
    /// colliding name is auto-suffixed, and that nothing is overwritten. These are statements in
    /// text only, so the wording must change if that behaviour does. The mention of symbol_validate
    /// must match the validation tool's name.
    /// </summary>
    public const string ImportToolDescription = "Imports inline symbol content as a NEW user-symbol asset and returns its id and reference (user:<guid>) for a Symbol dashboard component. Pass raw SVG (visual-only) or a v2 package as `content`; an optional `name` overrides the package/derived name. A name that collides with an existing user symbol is auto-suffixed, mirroring the manual UI import. Every import creates a new asset — it never overwrites one. Call symbol_validate first to see errors.\n\n" + Description;

    /// <summary>
    /// The copyable agent instruction — the one instruction that makes any assistant produce a
    /// Fentatia symbol file. It reuses <see cref="Description"/> verbatim (the contract single source of
    /// truth) so it can never drift from the schema, and it ends the reply output-only so the file
    /// imports unchanged rather than buried in chatter.
    /// </summary>
    public const string ChatInstruction = "Create a Fentatia Lab symbol for me. Return ONLY the file content, either raw SVG or a single .fentatia-symbol.json v2 package, with no commentary, so I can save it as a file and import it unchanged. Follow this contract exactly:\n\n" + Description + "\n\nWhen you are done, I will save the reply as an .svg or .fentatia-symbol.json file and import it with Logic > Assets > Symbols > Import symbol. The import creates a new asset and reports any sanitizer repairs.";
}
