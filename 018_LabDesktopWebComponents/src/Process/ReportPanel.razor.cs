/*
 * Edits one report template in place, with the whole view built by hand through RenderTreeBuilder.
 * OnParametersSet copies the template into draft fields only when a different template Id arrives,
 * and OnInitializedAsync loads the pickable images and the sample run name. Every change handler
 * follows the same path: write the draft and the Template, call SaveAsync, and put both back if it
 * returns false. Section toggles and moves go through SaveArrangementAsync, which hands the
 * reordered _rows to Template.Adopt before saving. A lock refusal in SaveAsync clears
 * _loadedTemplateId, so the next parameter pass reloads every draft from the template.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Domain.Features.UserAssets;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Resources;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// A single report template's editor. The template is a record like any other: click to rename,
/// click to edit, nothing to save. The title, identity and signature options are committed as
/// they change; the sections, being many and ordered, are an explicit arrangement.
/// </summary>
public class ReportPanel : ComponentBase
{
    /// <summary>
    /// Built once from fixed code points and passed as the Glyph of the up and down IconButtons in
    /// RenderSectionRow.
    /// </summary>
    private static readonly string MoveUpGlyph = char.ConvertFromUtf32(0xE1A5);
    private static readonly string MoveDownGlyph = char.ConvertFromUtf32(0xE0D3);
    /// <summary>
    /// Enum.GetValues returns the members sorted by value, so each picker lists its choices in that
    /// order. Both lists are cached statically because an enum's members cannot change at runtime.
    /// </summary>
    private static readonly IReadOnlyList<ReportLogoPlacement> LogoPlacements = Enum.GetValues<ReportLogoPlacement>();
    private static readonly IReadOnlyList<ReportChartWindow> ChartWindows = Enum.GetValues<ReportChartWindow>();

    /// <summary>
    /// One entry in the image picker. Guid.Empty stands for the station's own logo, and the other
    /// entries carry real asset Ids (see LogoChoices).
    /// </summary>
    private sealed record LogoChoice(Guid Id, string Name);

    /// <summary>
    /// The framework fills these injected services before any lifecycle method runs; the null!
    /// initializers only silence the nullability warnings.
    /// </summary>
    [Inject] private IReportTemplateService Templates { get; set; } = null!;
    [Inject] private IUserAssetService AssetLibrary { get; set; } = null!;
    [Inject] private IStationBrandingService Branding { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    /// <summary>
    /// The handlers mutate this instance directly and then pass it to SaveTemplateAsync, so the
    /// parent's object carries every committed edit and every revert.
    /// </summary>
    [Parameter, EditorRequired] public ReportTemplate Template { get; set; } = null!;

    // Controls bind to these draft fields rather than to the template itself: NumberField
    // writes on every change, so binding the minute count to the template directly turned a
    // five-character type into five separately-refused saves.
    private string _name = string.Empty;
    /// <summary>
    /// A null draft means the template has no value. The preview then shows a placeholder or leaves
    /// the line out.
    /// </summary>
    private string? _title;
    private string? _headerText;
    private string? _footerNote;
    /// <summary>
    /// These initial values only last until the first OnParametersSet copies the template's own
    /// flags over them.
    /// </summary>
    private bool _includeAnnotations = true;
    private bool _includeOccurrenceAudit = true;
    private ReportChartWindow _chartWindow;
    private int _chartWindowMinutes = 30;
    /// <summary>
    /// Guid.Empty here means the station logo. The template stores null for the same choice (see
    /// OnLogoImageChanged).
    /// </summary>
    private Guid _logoAssetId = Guid.Empty;
    private bool _includeSignatureBlock;
    private bool _includeEndOfReport;
    /// <summary>
    /// The working order of the arrangeable sections. The layout renders from it, MoveAsync
    /// reorders it, and SaveArrangementAsync passes it to Template.Adopt.
    /// </summary>
    private List<ReportTemplateSection> _rows = [];
    /// <summary>
    /// Holds only image-kind assets, read once in OnInitializedAsync. It stays empty if that read
    /// fails, which leaves only the station-logo choice.
    /// </summary>
    private IReadOnlyList<UserAsset> _images = [];
    /// <summary>
    /// Id of the template last copied into the drafts. While it matches, parent re-renders do not
    /// overwrite the drafts; SaveAsync sets it to Guid.Empty to force a fresh copy.
    /// </summary>
    private Guid _loadedTemplateId = Guid.Empty;
    /// <summary>
    /// _sampleRunName and _sampleRunResolved together pick one of the three texts in
    /// SampleSourceText.
    /// </summary>
    private string? _sampleRunName;
    private bool _sampleRunResolved;
    private ReportLogoPlacement _logoPlacement = ReportLogoPlacement.TopLeft;

    /// <summary>
    /// Sequence numbers are fixed literals at each call site, so the renderer can match frames
    /// between renders; nested fragments number their own frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PanelHeader>(0);
        builder.AddComponentParameter(1, "Glyph", NodeGlyphs.Report);
        // Shows the draft name, so the heading follows the trimmed committed value and also goes
        // back with it after a refused save.
        builder.AddComponentParameter(2, "Title", _name);
        builder.AddComponentParameter(3, "Sub", L["Report_Sub"].Value);
        builder.CloseComponent();

        builder.OpenComponent<Card>(4);
        // Each read of IdentityCard or LayoutCard creates a fresh delegate bound to this
        // component, so every render reads the current draft fields.
        builder.AddAttribute(5, "ChildContent", IdentityCard);
        builder.CloseComponent();

        builder.OpenComponent<Card>(6);
        builder.AddAttribute(7, "ChildContent", LayoutCard);
        builder.CloseComponent();
    }

    // Name and title side by side, the header text beneath them.
    private RenderFragment IdentityCard => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "as-card-title");
        builder.AddContent(2, L["Report_IdentityTitle"].Value);
        builder.CloseElement();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "as-wrap-fields");

        // Only the name field passes CommitOnBlur; the title and header fields below do not.
        builder.OpenComponent<LabelledField>(5);
        builder.AddComponentParameter(6, "Label", L["Report_NameLabel"].Value);
        builder.AddComponentParameter(7, "Class", "ui-field-stack");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(fieldBuilder =>
        {
            fieldBuilder.OpenComponent<TextField>(9);
            fieldBuilder.AddComponentParameter(10, "Value", _name);
            // EventCallback.Factory.Create with this as receiver re-renders the component once the
            // handler's task completes, which is how a reverted draft reaches the screen.
            fieldBuilder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, OnNameChanged));
            fieldBuilder.AddComponentParameter(12, "CommitOnBlur", true);
            fieldBuilder.AddComponentParameter(13, "Class", "w-200");
            fieldBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<LabelledField>(14);
        builder.AddComponentParameter(15, "Label", L["Report_TitleLabel"].Value);
        builder.AddComponentParameter(16, "Class", "ui-field-stack");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(fieldBuilder =>
        {
            fieldBuilder.OpenComponent<TextField>(18);
            // TextField takes a string, so a null title is shown as an empty field.
            fieldBuilder.AddComponentParameter(19, "Value", _title ?? string.Empty);
            fieldBuilder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, OnTitleChanged));
            fieldBuilder.AddComponentParameter(21, "Class", "w-200");
            fieldBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenComponent<LabelledField>(22);
        builder.AddComponentParameter(23, "Label", L["Report_HeaderTextLabel"].Value);
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(fieldBuilder =>
        {
            fieldBuilder.OpenComponent<TextField>(25);
            fieldBuilder.AddComponentParameter(26, "Value", _headerText ?? string.Empty);
            fieldBuilder.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, OnHeaderChanged));
            // The header text is the only multiline field in this card.
            fieldBuilder.AddComponentParameter(28, "Multiline", true);
            fieldBuilder.AddComponentParameter(29, "MinHeightPx", 56);
            fieldBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    };

    // The page as it will print: head band, the fixed identification block, the ordered
    // sections, the close and the footer.
    private RenderFragment LayoutCard => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "as-card-title");
        builder.AddContent(2, L["Report_LayoutTitle"].Value);
        builder.CloseElement();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "field-description");
        builder.AddContent(5, L["Report_LayoutNote"].Value);
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "as-report-page");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "as-report-head");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "as-report-band");
        // A property pattern fails on null, so without a spot neither this check nor the trailing
        // one adds the plate. A leading spot draws the plate before the headings in the band, and
        // a trailing spot draws it after them.
        if (LogoSpot is { InFooter: false, Leading: true })
        {
            builder.AddContent(12, LogoPlate);
        }
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "as-report-headings");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "as-report-title");
        // The placeholder appears only while the draft title is null or empty.
        builder.AddContent(17, string.IsNullOrEmpty(_title) ? L["Report_TitlePlaceholder"].Value : _title);
        builder.CloseElement();
        // The header line is left out entirely while its draft is blank or whitespace.
        if (!string.IsNullOrWhiteSpace(_headerText))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "as-report-headertext");
            builder.AddContent(20, _headerText);
            builder.CloseElement();
        }
        builder.CloseElement();
        if (LogoSpot is { InFooter: false, Leading: false })
        {
            builder.AddContent(21, LogoPlate);
        }
        builder.CloseElement();
        // LogoOptions is drawn exactly once: here when the logo is not in the footer (including
        // when there is no spot at all), otherwise in the footer block.
        if (!LogoStandsInFooter)
        {
            builder.AddContent(22, LogoOptions);
        }
        builder.CloseElement();

        // Run identification is fixed. It is not part of _rows, has no switch or move buttons, and
        // always prints first after the head.
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "as-report-section as-report-section-fixed");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "as-report-section-body");
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "as-report-section-name");
        builder.AddContent(29, ReportSectionNames.RunIdentification(LayerText));
        builder.CloseElement();
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "as-report-section-what");
        builder.AddContent(32, L["Report_RunIdentificationWhat"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "as-report-always");
        builder.AddContent(35, L["Report_AlwaysPrinted"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // RenderSectionRow reuses the same sequence numbers for every row; the per-row SetKey lets
        // moves keep each row's controls with that row.
        foreach (var row in _rows)
        {
            RenderSectionRow(builder, row);
        }

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "as-report-close");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "as-report-section-body");
        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "as-report-section-name");
        builder.AddContent(42, L["Report_CloseTitle"].Value);
        builder.CloseElement();
        // The two close options commit as soon as they change, through the same save-or-revert
        // pattern as the identity fields.
        builder.OpenComponent<Checkbox>(43);
        builder.AddComponentParameter(44, "Value", _includeSignatureBlock);
        builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnSignatureBlockChanged));
        builder.AddComponentParameter(46, "Label", L["Report_SignatureLines"].Value);
        builder.CloseComponent();
        builder.OpenComponent<Checkbox>(47);
        builder.AddComponentParameter(48, "Value", _includeEndOfReport);
        builder.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnEndOfReportChanged));
        builder.AddComponentParameter(50, "Label", L["Report_EndLine"].Value);
        builder.CloseComponent();
        builder.CloseElement();
        // The signature and approval rule lines are shown in the preview only while the signature
        // block is on.
        if (_includeSignatureBlock)
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "as-report-rules");
            builder.OpenElement(53, "span");
            builder.AddAttribute(54, "class", "as-report-rule");
            builder.AddContent(55, L["Report_TestedByRule"].Value);
            builder.CloseElement();
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "as-report-rule");
            builder.AddContent(58, L["Report_ApprovedByRule"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        if (_includeEndOfReport)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "as-report-end");
            builder.AddContent(61, L["Report_EndOfReport"].Value);
            builder.CloseElement();
        }
        // With both close options off, a note replaces the empty close area.
        if (!_includeSignatureBlock && !_includeEndOfReport)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "as-report-section-what");
            builder.AddContent(64, L["Report_NoCloseNote"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "as-report-foot");
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "ui-field-stack");
        builder.OpenElement(69, "span");
        builder.AddAttribute(70, "class", "input-label");
        builder.AddContent(71, L["Report_FooterNoteLabel"].Value);
        builder.CloseElement();
        builder.OpenComponent<TextField>(72);
        builder.AddComponentParameter(73, "Value", _footerNote ?? string.Empty);
        builder.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<string>(this, OnFooterNoteChanged));
        builder.AddComponentParameter(75, "Placeholder", L["Report_FooterNotePlaceholder"].Value);
        builder.AddComponentParameter(76, "AriaLabel", L["Report_FooterNoteField"].Value);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "as-report-band as-report-footline");
        if (LogoSpot is { InFooter: true, Leading: true })
        {
            builder.AddContent(79, LogoPlate);
        }
        builder.OpenElement(80, "span");
        builder.AddAttribute(81, "class", "as-report-generated");
        builder.AddContent(82, L["Report_GeneratedLine"].Value);
        builder.CloseElement();
        builder.OpenElement(83, "span");
        builder.AddAttribute(84, "class", "as-report-pages");
        // The page count is literal preview text and is not computed from the sections.
        builder.AddContent(85, "1 / 2");
        builder.CloseElement();
        if (LogoSpot is { InFooter: true, Leading: false })
        {
            builder.AddContent(86, LogoPlate);
        }
        builder.CloseElement();
        if (LogoStandsInFooter)
        {
            builder.AddContent(87, LogoOptions);
        }
        builder.CloseElement();

        builder.CloseElement();

        // All returns true for an empty list, so this note also shows when there are no
        // arrangeable sections at all.
        if (_rows.All(section => !section.Enabled))
        {
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "field-description as-mt");
            builder.AddContent(90, L["Report_EverySectionOff"].Value);
            builder.CloseElement();
        }

        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "field-description as-mt");
        builder.AddContent(93, L["Report_WhereThePdfLands"].Value);
        builder.CloseElement();

        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "field-description");
        // Reflects the sample-run lookup; the text changes once OnInitializedAsync marks it
        // resolved.
        builder.AddContent(96, SampleSourceText);
        builder.CloseElement();
    };

    // One arrangeable section: its switch and description, the options it carries, and the
    // move buttons. Keyed by section so a move keeps each row's own controls.
    private void RenderSectionRow(RenderTreeBuilder builder, ReportTemplateSection row)
    {
        builder.OpenElement(100, "div");
        // For an enabled row, concatenating null leaves the class as "as-report-section " with a
        // trailing space. A disabled row gets "off" appended.
        builder.AddAttribute(101, "class", "as-report-section " + (row.Enabled ? null : "off"));
        // The key is the section kind. Kinds must be unique across _rows, because duplicate
        // sibling keys throw while rendering and ToDictionary in MoveAsync throws on a duplicate
        // as well.
        builder.SetKey(row.Section);

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "as-report-section-body");
        builder.OpenComponent<Checkbox>(104);
        builder.AddComponentParameter(105, "Value", row.Enabled);
        // The lambda captures this row object, so the toggle always acts on the row that rendered
        // it, even after a move.
        builder.AddComponentParameter(106, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => ToggleAsync(row, value)));
        builder.AddComponentParameter(107, "Label", ReportSectionNames.For(row.Section, LayerText));
        builder.AddComponentParameter(108, "Bold", true);
        builder.CloseComponent();
        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "as-report-section-what");
        builder.AddContent(111, SectionDescription(row.Section));
        builder.CloseElement();

        // The chart options stay visible but are disabled while the chart section is off; their
        // values are kept and still saved.
        if (row.Section == ReportSectionKind.Chart)
        {
            builder.OpenComponent<Checkbox>(112);
            builder.AddComponentParameter(113, "Value", _includeAnnotations);
            builder.AddComponentParameter(114, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnAnnotationsChanged));
            builder.AddComponentParameter(115, "Disabled", !row.Enabled);
            builder.AddComponentParameter(116, "Label", L["Report_DrawAnnotations"].Value);
            builder.AddComponentParameter(117, "Class", "as-report-section-option");
            builder.CloseComponent();

            builder.OpenElement(118, "div");
            builder.AddAttribute(119, "class", "as-report-section-option as-report-inline-fields");
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "ui-field-stack");
            builder.OpenElement(122, "span");
            builder.AddAttribute(123, "class", "input-label");
            builder.AddContent(124, L["Report_ChartWindowLabel"].Value);
            builder.CloseElement();
            // Item type and value type are the same enum, so the value selector just returns the
            // item itself.
            builder.OpenComponent<ComboBox<ReportChartWindow, ReportChartWindow>>(125);
            builder.AddComponentParameter(126, "Items", ChartWindows);
            builder.AddComponentParameter(127, "DisplaySelector", new Func<ReportChartWindow, string>(ChartWindowLabel));
            builder.AddComponentParameter(128, "ValueSelector", new Func<ReportChartWindow, ReportChartWindow>(window => window));
            builder.AddComponentParameter(129, "Value", _chartWindow);
            builder.AddComponentParameter(130, "ValueChanged", EventCallback.Factory.Create<ReportChartWindow>(this, OnChartWindowChanged));
            builder.AddComponentParameter(131, "Disabled", !row.Enabled);
            builder.AddComponentParameter(132, "AriaLabel", L["Report_ChartWindowField"].Value);
            builder.AddComponentParameter(133, "Class", "w-200 as-list-fits");
            builder.AddAttribute(134, "OptionMark", (RenderFragment<ReportChartWindow>)(option => mark =>
            {
                mark.OpenComponent<ChoiceMark>(135);
                mark.AddComponentParameter(136, "Option", option);
                mark.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // The minutes field is hidden for a whole-run window, but _chartWindowMinutes keeps
            // its value for when a minute-based window is chosen again.
            if (_chartWindow != ReportChartWindow.WholeRun)
            {
                builder.OpenComponent<LabelledField>(137);
                builder.AddComponentParameter(138, "Label", L["Report_MinutesLabel"].Value);
                builder.AddComponentParameter(139, "Class", "ui-field-stack");
                builder.AddAttribute(140, "ChildContent", (RenderFragment)(fieldBuilder =>
                {
                    fieldBuilder.OpenComponent<NumberField<int>>(141);
                    fieldBuilder.AddComponentParameter(142, "Value", _chartWindowMinutes);
                    fieldBuilder.AddComponentParameter(143, "ValueChanged", EventCallback.Factory.Create<int>(this, OnChartWindowMinutesChanged));
                    // Min is passed as a nullable double to match NumberField's parameter type.
                    // OnChartWindowMinutesChanged also clamps to at least 1 on its own.
                    fieldBuilder.AddComponentParameter(144, "Min", (double?)1);
                    fieldBuilder.AddComponentParameter(145, "Disabled", !row.Enabled);
                    fieldBuilder.AddComponentParameter(146, "Class", "w-90");
                    fieldBuilder.CloseComponent();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        if (row.Section == ReportSectionKind.Occurrences)
        {
            builder.OpenComponent<Checkbox>(147);
            builder.AddComponentParameter(148, "Value", _includeOccurrenceAudit);
            builder.AddComponentParameter(149, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnOccurrenceAuditChanged));
            builder.AddComponentParameter(150, "Disabled", !row.Enabled);
            builder.AddComponentParameter(151, "Label", L["Report_AppendOccurrenceAudit"].Value);
            builder.AddComponentParameter(152, "Class", "as-report-section-option");
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(153, "div");
        builder.AddAttribute(154, "class", "ui-grid-actions");
        builder.OpenComponent<IconButton>(155);
        builder.AddComponentParameter(156, "Glyph", MoveUpGlyph);
        builder.AddComponentParameter(157, "Tooltip", L["Report_MoveSectionUp"].Value);
        // Enablement follows the row's current index in _rows. The first row cannot move up and
        // the last cannot move down.
        builder.AddComponentParameter(158, "Disabled", !CanMoveUp(row));
        // The offset is -1 for up and +1 for down, applied by TryMoveRow.
        builder.AddComponentParameter(159, "OnClick", EventCallback.Factory.Create(this, () => MoveAsync(row, -1)));
        builder.CloseComponent();
        builder.OpenComponent<IconButton>(160);
        builder.AddComponentParameter(161, "Glyph", MoveDownGlyph);
        builder.AddComponentParameter(162, "Tooltip", L["Report_MoveSectionDown"].Value);
        builder.AddComponentParameter(163, "Disabled", !CanMoveDown(row));
        builder.AddComponentParameter(164, "OnClick", EventCallback.Factory.Create(this, () => MoveAsync(row, 1)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter pass but copies only when the Id differs. The same template re-sent
    /// by the parent keeps the drafts, while selecting another template replaces all of them.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Template.Id == _loadedTemplateId) { return; }

        _loadedTemplateId = Template.Id;
        _name = Template.Name;
        _title = Template.Title;
        _headerText = Template.HeaderText;
        _footerNote = Template.FooterNote;
        _includeAnnotations = Template.IncludeAnnotations;
        _includeOccurrenceAudit = Template.IncludeOccurrenceAudit;
        _chartWindow = Template.ChartWindow;
        _chartWindowMinutes = Template.ChartWindowMinutes;
        _logoPlacement = Template.LogoPlacement;
        _logoAssetId = Template.LogoAssetId ?? Guid.Empty;
        _includeSignatureBlock = Template.IncludeSignatureBlock;
        _includeEndOfReport = Template.IncludeEndOfReport;
        // The spread builds a new list, so moves reorder only this list until SaveArrangementAsync
        // adopts it.
        _rows = [.. Template.OrderedSections()];
    }

    /// <summary>
    /// Under the ComponentBase lifecycle, OnParametersSet runs only after this task finishes. While
    /// either await is pending, the component renders once with the field defaults.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            var pickable = new List<UserAsset>();
            // Only image assets can serve as a logo, so every other kind is dropped here.
            pickable.AddRange((await AssetLibrary.GetAllAsync()).Where(asset => asset.Kind == UserAssetKind.Image));
            _images = pickable;

        }
        catch
        {
            // Library unreadable - the inherited-fallback row still works.
        }

        // A failed lookup is treated the same as having no sample run.
        try
        {
            var sample = await Templates.GetSampleRunAsync();
            _sampleRunName = sample?.Name;
        }
        catch
        {
            _sampleRunName = null;
        }
        finally
        {
            // Set in finally, so the "while reading" text goes away whether the lookup succeeded,
            // found nothing or threw.
            _sampleRunResolved = true;
        }
    }

    /// <summary>
    /// Example: resolved with a run name gives the from-run text with that name, resolved with null
    /// gives the no-run text, and unresolved gives the while-reading text.
    /// </summary>
    private string SampleSourceText => _sampleRunResolved
        ? _sampleRunName is null
            ? L["Report_SampleNoRun"]
            : L["Report_SampleFromRun", _sampleRunName]
        : L["Report_SampleWhileReading"];

    /// <summary>
    /// Returns true only when SaveTemplateAsync completes. A refused write and the three caught
    /// exception types return false, and any other exception propagates to the caller. Every caller
    /// reverts its draft and template field on false.
    /// </summary>
    private async Task<bool> SaveAsync()
    {
        // The refusal check runs before any service call and is given Feed, so it does its own
        // reporting.
        if (ConnectionDispatch.RefusesWrite(StationMutations, Feed)) { return false; }
        try
        {
            await Templates.SaveTemplateAsync(Template);
            return true;
        }
        catch (Exception exception) when (exception is EngineeringLockedException or StationReadOnlyException)
        {
            // The list on screen is the parent's snapshot; forcing the reload is what puts
            // the change back to match the truth.
            _loadedTemplateId = Guid.Empty;
            // The station's own wording when the refusing service speaks for the station; the
            // service's sentence for an Engineering row, whose bridge has no acting identity
            // to compose a per-user one from.
            var reason = StationLockRefusalText.Of(exception, Vocabulary) ?? exception.Message;
            // A read-only refusal is reported in the station's wording alone; an Engineering lock
            // is wrapped in the edit-not-saved sentence.
            Feed.Report(exception is StationReadOnlyException ? reason : L["Report_EditNotSaved", reason].Value, isError: true);
            return false;
        }
        catch (InvalidOperationException exception)
        {
            // Any other InvalidOperationException from the save is turned into text by
            // ConfigurationNameRefusalText and reported as an unsaved edit.
            Feed.Report(L["Report_EditNotSaved", ConfigurationNameRefusalText.Of(exception, Vocabulary)], isError: true);
            return false;
        }
    }

    /// <summary>
    /// Example: " Run A " is trimmed to "Run A", which is saved to both draft and template.
    /// Whitespace-only input is rejected before any save is attempted.
    /// </summary>
    private async Task OnNameChanged(string v)
    {
        var previous = _name;
        var trimmed = v.Trim();
        if (trimmed.Length == 0)
        {
            _name = previous; // Revert the field rather than leave a blank on screen.
            Feed.Report(L["Report_NameRequired"], isError: true);
            return;
        }
        _name = trimmed;
        Template.Name = trimmed;
        if (await SaveAsync()) { return; }

        _name = previous;
        Template.Name = previous;
    }

    /// <summary>
    /// The draft keeps the exact typed text, but the template gets null for blank input. For
    /// example, "  " saves as no title.
    /// </summary>
    private async Task OnTitleChanged(string v)
    {
        var previous = _title;
        _title = v;
        Template.Title = string.IsNullOrWhiteSpace(v) ? null : v;
        if (await SaveAsync()) { return; }

        _title = previous;
        Template.Title = string.IsNullOrWhiteSpace(previous) ? null : previous;
    }

    /// <summary>
    /// Same split as the title: the draft keeps the raw text, and the template stores null for a
    /// blank header.
    /// </summary>
    private async Task OnHeaderChanged(string v)
    {
        var previous = _headerText;
        _headerText = v;
        Template.HeaderText = string.IsNullOrWhiteSpace(v) ? null : v;
        if (await SaveAsync()) { return; }

        _headerText = previous;
        Template.HeaderText = string.IsNullOrWhiteSpace(previous) ? null : previous;
    }

    /// <summary>
    /// The footer note uses the same draft-and-template split, with blank text saved as null.
    /// </summary>
    private async Task OnFooterNoteChanged(string v)
    {
        var previous = _footerNote;
        _footerNote = v;
        Template.FooterNote = string.IsNullOrWhiteSpace(v) ? null : v;
        if (await SaveAsync()) { return; }

        _footerNote = previous;
        Template.FooterNote = previous;
    }

    /// <summary>
    /// This handler and the boolean ones below share one pattern: remember the old value, apply the
    /// new one, save, and restore both copies if SaveAsync returns false.
    /// </summary>
    private async Task OnAnnotationsChanged(bool value)
    {
        var previous = _includeAnnotations;
        _includeAnnotations = value;
        Template.IncludeAnnotations = value;
        if (await SaveAsync()) { return; }

        _includeAnnotations = previous;
        Template.IncludeAnnotations = previous;
    }

    private async Task OnOccurrenceAuditChanged(bool value)
    {
        var previous = _includeOccurrenceAudit;
        _includeOccurrenceAudit = value;
        Template.IncludeOccurrenceAudit = value;
        if (await SaveAsync()) { return; }

        _includeOccurrenceAudit = previous;
        Template.IncludeOccurrenceAudit = previous;
    }

    private async Task OnSignatureBlockChanged(bool value)
    {
        var previous = _includeSignatureBlock;
        _includeSignatureBlock = value;
        Template.IncludeSignatureBlock = value;
        if (await SaveAsync()) { return; }

        _includeSignatureBlock = previous;
        Template.IncludeSignatureBlock = previous;
    }

    private async Task OnEndOfReportChanged(bool value)
    {
        var previous = _includeEndOfReport;
        _includeEndOfReport = value;
        Template.IncludeEndOfReport = value;
        if (await SaveAsync()) { return; }

        _includeEndOfReport = previous;
        Template.IncludeEndOfReport = previous;
    }

    /// <summary>
    /// False when no spot exists, so a template with no logo keeps LogoOptions in the head.
    /// </summary>
    private bool LogoStandsInFooter => LogoSpot?.InFooter == true;

    /// <summary>
    /// A chosen asset whose path does not resolve gives null, which the plate and the hint show as
    /// a missing image. Example: a resolved path ending in "logo 1.png" becomes
    /// "/asset-files/logo%201.png". With no asset chosen, the station branding logo's URL is used.
    /// </summary>
    private string? LogoUrl => _logoAssetId != Guid.Empty
        ? AssetLibrary.ResolvePath(_logoAssetId) is { Length: > 0 } picked
            ? "/asset-files/" + Uri.EscapeDataString(Path.GetFileName(picked))
            : null
        : BrandingFiles.UrlOf(Branding, BrandingImage.Logo);

    /// <summary>
    /// The station-logo entry always comes first with Guid.Empty, followed by one entry per loaded
    /// image in library order.
    /// </summary>
    private IReadOnlyList<LogoChoice> LogoChoices => [
        new(Guid.Empty, L["Report_StationLogo"]),
        .. _images.Select(image => new LogoChoice(image.Id, image.Name)),
    ];

    /// <summary>
    /// The default arm covers None and any placement not listed here.
    /// </summary>
    private string PlacementLabel(ReportLogoPlacement placement) => placement switch
    {
        ReportLogoPlacement.TopLeft => L["Report_LogoTopLeft"],
        ReportLogoPlacement.TopRight => L["Report_LogoTopRight"],
        ReportLogoPlacement.BottomLeft => L["Report_LogoBottomLeft"],
        ReportLogoPlacement.BottomRight => L["Report_LogoBottomRight"],
        _ => L["Report_LogoNone"],
    };

    // The picker's own labels.
    private string ChartWindowLabel(ReportChartWindow window) => window switch
    {
        ReportChartWindow.FirstMinutes => L["Report_ChartFirstMinutes"],
        ReportChartWindow.LastMinutes => L["Report_ChartLastMinutes"],
        _ => L["Report_ChartWholeRun"],
    };

    /// <summary>
    /// With no URL, the plate gets the "is-empty" class and shows a no-image label instead of an
    /// img element.
    /// </summary>
    private RenderFragment LogoPlate => builder =>
    {
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "as-report-logo " + (LogoUrl is null ? "is-empty" : null));
        if (LogoUrl is { } url)
        {
            builder.OpenElement(202, "img");
            builder.AddAttribute(203, "src", url);
            builder.AddAttribute(204, "alt");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(205, "span");
            builder.AddContent(206, L["Report_NoImage"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    // When nothing is placed the row is just the placement, not two controls being ignored.
    private RenderFragment LogoOptions => builder =>
    {
        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "as-report-options");
        builder.OpenElement(302, "div");
        builder.AddAttribute(303, "class", "ui-field-stack");
        builder.OpenElement(304, "span");
        builder.AddAttribute(305, "class", "input-label");
        builder.AddContent(306, L["Report_LogoLabel"].Value);
        builder.CloseElement();
        builder.OpenComponent<ComboBox<ReportLogoPlacement, ReportLogoPlacement>>(307);
        builder.AddComponentParameter(308, "Items", LogoPlacements);
        builder.AddComponentParameter(309, "DisplaySelector", new Func<ReportLogoPlacement, string>(PlacementLabel));
        builder.AddComponentParameter(310, "ValueSelector", new Func<ReportLogoPlacement, ReportLogoPlacement>(placement => placement));
        builder.AddComponentParameter(311, "Value", _logoPlacement);
        builder.AddComponentParameter(312, "ValueChanged", EventCallback.Factory.Create<ReportLogoPlacement>(this, OnLogoPlacementChanged));
        builder.AddComponentParameter(313, "AriaLabel", L["Report_LogoField"].Value);
        builder.AddComponentParameter(314, "Class", "w-200 as-list-fits");
        builder.AddAttribute(315, "OptionMark", (RenderFragment<ReportLogoPlacement>)(option => mark =>
        {
            mark.OpenComponent<ChoiceMark>(316);
            mark.AddComponentParameter(317, "Option", option);
            mark.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // The image picker appears only when a placement is chosen. Setting placement to None
        // hides it but keeps _logoAssetId.
        if (_logoPlacement != ReportLogoPlacement.None)
        {
            builder.OpenElement(318, "div");
            builder.AddAttribute(319, "class", "ui-field-stack");
            builder.OpenElement(320, "span");
            builder.AddAttribute(321, "class", "input-label");
            builder.AddContent(322, L["Report_ImageLabel"].Value);
            builder.CloseElement();
            builder.OpenComponent<ComboBox<LogoChoice, Guid>>(323);
            builder.AddComponentParameter(324, "Items", LogoChoices);
            builder.AddComponentParameter(325, "DisplaySelector", new Func<LogoChoice, string>(choice => choice.Name));
            builder.AddComponentParameter(326, "ValueSelector", new Func<LogoChoice, Guid>(choice => choice.Id));
            builder.AddComponentParameter(327, "Value", _logoAssetId);
            builder.AddComponentParameter(328, "ValueChanged", EventCallback.Factory.Create<Guid>(this, OnLogoImageChanged));
            builder.AddComponentParameter(329, "AriaLabel", L["Report_ImageField"].Value);
            builder.AddComponentParameter(330, "Class", "w-200");
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The hint tells the two missing cases apart: no station logo when the choice is
        // Guid.Empty, otherwise a chosen asset that no longer resolves.
        if (_logoPlacement != ReportLogoPlacement.None && LogoUrl is null)
        {
            builder.OpenElement(331, "div");
            builder.AddAttribute(332, "class", "field-description as-report-logo-hint");
            builder.AddContent(333, L[_logoAssetId == Guid.Empty ? "Report_NoStationLogo" : "Report_ImageGone"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// After a change, the next render moves both the plate and these options between head and
    /// footer, as LogoSpot dictates.
    /// </summary>
    private async Task OnLogoPlacementChanged(ReportLogoPlacement value)
    {
        var previous = _logoPlacement;
        _logoPlacement = value;
        Template.LogoPlacement = value;
        if (await SaveAsync()) { return; }

        _logoPlacement = previous;
        Template.LogoPlacement = previous;
    }

    /// <summary>
    /// The picker yields Guid.Empty for the station entry, which is saved to the template as null.
    /// </summary>
    private async Task OnLogoImageChanged(Guid value)
    {
        var previous = _logoAssetId;
        _logoAssetId = value;
        Template.LogoAssetId = value == Guid.Empty ? null : value; // Empty is the station's image.
        if (await SaveAsync()) { return; }

        _logoAssetId = previous;
        Template.LogoAssetId = previous == Guid.Empty ? null : previous;
    }

    /// <summary>
    /// Recomputed from the current placement on every read, so the preview always follows the
    /// draft.
    /// </summary>
    private ReportLogoSpot? LogoSpot => ReportLogoSpot.Of(_logoPlacement);

    private async Task OnChartWindowChanged(ReportChartWindow value)
    {
        var previous = _chartWindow;
        _chartWindow = value;
        Template.ChartWindow = value;
        if (await SaveAsync()) { return; }

        _chartWindow = previous;
        Template.ChartWindow = previous;
    }

    /// <summary>
    /// Values below 1 are raised to 1 before saving. For example, 0 or -5 becomes 1, and 45 stays
    /// 45.
    /// </summary>
    private async Task OnChartWindowMinutesChanged(int value)
    {
        var previous = _chartWindowMinutes;
        _chartWindowMinutes = Math.Max(1, value);
        Template.ChartWindowMinutes = _chartWindowMinutes;
        if (await SaveAsync()) { return; }

        _chartWindowMinutes = previous;
        Template.ChartWindowMinutes = previous;
    }

    /// <summary>
    /// The row object is changed in place before the arrangement is saved; a refused save flips
    /// that same object back.
    /// </summary>
    private async Task ToggleAsync(ReportTemplateSection row, bool enabled)
    {
        var previous = row.Enabled;
        row.Enabled = enabled;
        if (await SaveArrangementAsync()) { return; }

        row.Enabled = previous;
    }

    private bool CanMoveUp(ReportTemplateSection row) => _rows.IndexOf(row) > 0;
    /// <summary>
    /// IndexOf returns -1 for a row no longer in the list, so both checks then report false.
    /// </summary>
    private bool CanMoveDown(ReportTemplateSection row) => _rows.IndexOf(row) is var index && index >= 0 && index < _rows.Count - 1;

    /// <summary>
    /// Both the list order and every row's Order value are captured before the move. On a refused
    /// save, the old list is restored and each Order is written back from the dictionary. Example:
    /// rows [A, B, C] with C moved up (-1) become [A, C, B].
    /// </summary>
    private async Task MoveAsync(ReportTemplateSection row, int offset)
    {
        var restore = _rows.ToList();
        var orders = restore.ToDictionary(entry => entry.Section, entry => entry.Order);
        // A move that would leave the list changes nothing, so no save is attempted.
        if (!TryMoveRow(_rows, row, offset)) { return; }
        if (await SaveArrangementAsync()) { return; }

        _rows = restore;
        foreach (var entry in _rows) { entry.Order = orders[entry.Section]; }
    }

    /// <summary>
    /// Works on any IList and changes it only when the move is valid. Example: index 0 with offset
    /// -1 gives target -1, so it returns false and the list is untouched.
    /// </summary>
    internal static bool TryMoveRow(IList<ReportTemplateSection> rows, ReportTemplateSection row, int offset)
    {
        var index = rows.IndexOf(row);
        var target = index + offset;
        if (index < 0 || target < 0 || target >= rows.Count) { return false; }

        rows.RemoveAt(index);
        rows.Insert(target, row);
        return true;
    }

    /// <summary>
    /// The refusal is checked before Adopt, so a refused write never pushes _rows into the
    /// template. SaveAsync then runs the same check again before saving.
    /// </summary>
    private Task<bool> SaveArrangementAsync()
    {
        if (ConnectionDispatch.RefusesWrite(StationMutations, Feed)) { return Task.FromResult(false); }
        Template.Adopt(_rows);
        return SaveAsync();
    }

    // The section's one-line standing sentence.
    private string SectionDescription(ReportSectionKind section) => ReportSectionNames.DescriptionFor(
        section, _chartWindow, _chartWindowMinutes, _includeOccurrenceAudit, LayerText);

    // UI-chrome vocabulary (the shared you/your-station pronouns); LayerText is the
    // Application layer's ProcessStrings, the report-section text.
    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = null!;

    /// <summary>
    /// Both localizer types are named ProcessStrings and differ only by namespace. L reads this
    /// component's own Web resources, while LayerText reads the Application layer's section names.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ProcessStrings> L { get; set; } = null!;
}
