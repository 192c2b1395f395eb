using System.Net;
using Lab.Desktop.Application.Services.Validation;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Resources;
using FindingStrings = Lab.Desktop.Application.Resources.ValidationStrings;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;
namespace Lab.Desktop.Web.Components.Pages
{
    [Authorize(Policy = "ValidationView")]
    [Layout(typeof(Layout.AppShell))]
    [Route("/validation")]
    public partial class Validation : ComponentBase, IDisposable
    {
        /// <summary>The problems the last scan found, in groups by the kind of thing they repair.</summary>
        private IReadOnlyList<ValidationGroup> _groups = Array.Empty<ValidationGroup>();

        /// <summary>Whether a rescan is running, so its button cannot run two at once.</summary>
        private bool _scanning;

        /// <summary>Whether the first scan has come back; until then the status panel says it is scanning.</summary>
        private bool _scanned;

        /// <summary>
        /// The glyphs are read once per type, so every row of a kind shares the same string.
        /// </summary>
        private static readonly string BindingGlyph = NodeGlyphs.Unit;
        private static readonly string VariableGlyph = NodeGlyphs.ExpressionVariable;
        private static readonly string ActionGlyph = NodeGlyphs.Action;
        private static readonly string AlarmGlyph = NodeGlyphs.Alarm;
        private static readonly string ComponentGlyph = NodeGlyphs.Home;

        private static readonly string CommandGlyph = NodeGlyphs.LabelTemplate;
        private static readonly string ProcedureGlyph = NodeGlyphs.Procedure;
        private static readonly string OccurrenceGlyph = NodeGlyphs.Occurrence;

        /// <summary>
        /// Kept as a code point and turned into a string once by G; 0xe48a lies in the Private Use
        /// Area, so it draws only in a font that defines it.
        /// </summary>
        private static readonly string OpenGlyph = G(0xe48a);

        [Inject] private IStringLocalizer<ValidationStrings> L { get; set; } = null!;

        [Inject] private IStringLocalizer<FindingStrings> _finding { get; set; } = null!;

        [Inject] private IConfigurationValidator _validator { get; set; } = null!;

        [Inject] private NavigationManager _nav { get; set; } = null!;

        [Inject] private IActionFeed _feed { get; set; } = null!;

        private bool HasIssues => _groups.Count > 0;

        /// <summary>
        /// Counts issues across the shown groups, so the status title, the rescan message and the
        /// group counts agree.
        /// </summary>
        private int IssueCount => _groups.Sum(group => group.Issues.Count);

        /// <summary>The page's answer to its one question — green when nothing is wrong.</summary>
        private StateDot.DotState StatusDot => _scanned
            ? (HasIssues ? StateDot.DotState.Caution : StateDot.DotState.Success)
            : StateDot.DotState.Neutral;

        /// <summary>How many problems a group holds, said in the words the reader sees — "1
        /// item" or "3 items".</summary>
        /// <param name="text">The cultured strings to write the count in.</param>
        internal static string ItemsText(int count, IStringLocalizer text) => count == 1
            ? text["Count_OneItem"]
            : text["Count_Items", count];

        /// <summary>The answer at the top of the page.</summary>
        /// <param name="text">The cultured strings to write the title in.</param>
        internal static string StatusTitle(int issueCount, IStringLocalizer text) => issueCount == 0
            ? text["Status_NothingToRepair"]
            : text["Status_ToRepair", ItemsText(issueCount, text)];

        /// <summary>What the status panel says under its title.</summary>
        /// <param name="text">The cultured strings to write the detail in.</param>
        internal static string StatusDetail(int issueCount, IStringLocalizer text) => issueCount == 0
            ? text["Status_CleanDetail"]
            : text["Status_FoundDetail"];

        /// <summary>The whole story of one problem, as the row's tooltip — and its accessible name.</summary>
        /// <param name="text">The cultured strings to write the page's own wording in.</param>
        /// <param name="finding">The application's cultured strings holding the validator's finding text.</param>
        internal static string RowSentence(ValidationIssue issue, IStringLocalizer text, IStringLocalizer finding) =>
            text["Item_Sentence", issue.Explanation(finding), OpenLabel(issue.Kind, text)];

        /// <summary>
        /// The row calls this twice, for title and aria-label, so the tooltip and the accessible
        /// name always read the same.
        /// </summary>
        private string RowSentence(ValidationIssue issue) => RowSentence(issue, L, _finding);

        /// <summary>The second line of a row — the problem itself, with the field and the
        /// reference it names marked out.</summary>
        private MarkupString Finding(ValidationIssue issue)
        {
            // The field, reference and detail come from the configuration and go into a
            // MarkupString, so they are HTML-encoded here; only the spans this method writes reach
            // the page as markup.
            var field = $"<span class=\"validation-item-field\">{Escaped(issue.Field)}</span>";
            return issue.NamesATarget
                ? (MarkupString)L["Item_PointsAt", field, $"<span class=\"validation-item-ref mono\">{Escaped(issue.BrokenReference)}</span>"].Value
                : (MarkupString)L["Item_Detail", field, Escaped(issue.Detail)].Value;
        }

        private static string Escaped(string value) => WebUtility.HtmlEncode(value);

        protected override async Task OnInitializedAsync()
        {
            // Subscribed before the first scan so a change raised while it runs still triggers a
            // reload; Dispose removes the handler so the validator does not keep this page alive.
            _validator.Changed += OnChanged;
            try
            {
                await LoadIssuesAsync();
            }
            catch (Exception)
            {
                // _scanned stays false, so the status panel keeps saying it is scanning.
            }
        }

        private async Task LoadIssuesAsync()
        {
            // A failing scan throws out of here before _scanned is set, so the status panel keeps
            // saying it is scanning; on a rescan the exception is caught and reported to the feed
            // instead.
            _groups = Group(await _validator.ScanAsync(), L);
            _scanned = true;
        }

        /// <summary>Read the whole configuration once more — asked for when the operator wants
        /// to see what is actually wrong right now.</summary>
        private async Task RescanAsync()
        {
            // The button is disabled while _scanning, but a click can arrive before the disabled
            // state renders; this check keeps a second scan from overlapping the first.
            if (_scanning)
            {
                return;
            }
            _scanning = true;
            try
            {
                await LoadIssuesAsync();
                // Reported after LoadIssuesAsync has replaced _groups, so the count in the message
                // matches the one the status panel shows.
                _feed.Report(RescanResultText(IssueCount, L), false);
            }
            catch (Exception exception)
            {
                _feed.Report(L["Rescan_Failed", exception.Message], isError: true);
            }
            finally
            {
                // Cleared in finally so the button is enabled again even when the scan throws.
                _scanning = false;
            }
        }

        /// <summary>What the feed says after a rescan and how many problems came back —
        /// the same number the status panel has just answered with.</summary>
        /// <param name="text">The cultured strings to write the message in.</param>
        internal static string RescanResultText(int issueCount, IStringLocalizer text) => issueCount == 0
            ? text["Rescan_Clean"]
            : text["Rescan_Found", ItemsText(issueCount, text)];

        /// <summary>
        /// The validator may raise Changed off the renderer's thread, so the reload and
        /// StateHasChanged are marshalled onto it through InvokeAsync. The returned task is
        /// discarded, so an exception from the scan here is not reported to the feed.
        /// </summary>
        private void OnChanged(object? sender, EventArgs e) => InvokeAsync(async () =>
        {
            await LoadIssuesAsync();
            StateHasChanged();
        });

        /// <summary>Take the operator to the thing that holds this problem.</summary>
        private void OpenIssue(ValidationIssue issue)
        {
            _nav.NavigateTo(ValidationDestination.For(issue));
        }

        /// <summary>The word on the button, naming the page it takes them to.</summary>
        /// <param name="text">The cultured strings to write the label in.</param>
        internal static string OpenLabel(ValidationIssueKind kind, IStringLocalizer text) => kind switch
        {
            ValidationIssueKind.Binding => text["Open_UnitInProcess"],
            ValidationIssueKind.Command => text["Open_ActionInProcess"],
            ValidationIssueKind.Procedure => text["Open_ProcedureInProcess"],
            ValidationIssueKind.Occurrence => text["Open_OccurrenceInProcess"],
            ValidationIssueKind.MisroutedComponent => text["Open_ComponentInEditor"],
            ValidationIssueKind.ExpressionVariable => text["Open_VariableInLogic"],
            ValidationIssueKind.Action => text["Open_ActionInLogic"],
            ValidationIssueKind.Alarm => text["Open_AlarmInLogic"],
            _ => text["Open_InLogic"],
        };

        /// <summary>Whether a problem's name is a name of its own — not only the kind of thing it is.</summary>
        private static bool NamesMoreThanItsType(ValidationIssue issue) =>
            !string.Equals(issue.Name, issue.TypeName, StringComparison.Ordinal);

        /// <summary>The glyph of the kind of thing a problem belongs to.</summary>
        private static string GlyphFor(ValidationIssueKind kind) => kind switch
        {
            ValidationIssueKind.Binding => BindingGlyph,
            ValidationIssueKind.Command => CommandGlyph,
            ValidationIssueKind.Procedure => ProcedureGlyph,
            ValidationIssueKind.Occurrence => OccurrenceGlyph,
            ValidationIssueKind.ExpressionVariable => VariableGlyph,
            ValidationIssueKind.Action => ActionGlyph,
            ValidationIssueKind.Alarm => AlarmGlyph,
            ValidationIssueKind.MisroutedComponent => ComponentGlyph,
            _ => BindingGlyph,
        };

        /// <summary>Sorts the scan's problems into the page's groups by the editor that repairs
        /// them: the process editor, the logic editor and the dashboards.</summary>
        /// <param name="text">The cultured strings to write the group titles and hints in.</param>
        private static IReadOnlyList<ValidationGroup> Group(IReadOnlyList<ValidationIssue> issues, IStringLocalizer text)
        {
            var groups = new List<ValidationGroup>();
            AddGroup(groups, text["Group_Process"], NodeGlyphs.Process, text["Hint_Process"], issues,
                ValidationIssueKind.Binding, ValidationIssueKind.Command,
                ValidationIssueKind.Procedure, ValidationIssueKind.Occurrence);
            AddGroup(groups, text["Group_Logic"], NodeGlyphs.Logic, text["Hint_Logic"], issues,
                ValidationIssueKind.Variable, ValidationIssueKind.ExpressionVariable,
                ValidationIssueKind.Action, ValidationIssueKind.Alarm);
            AddGroup(groups, text["Group_Dashboards"], NodeGlyphs.ContentView, text["Hint_Dashboards"], issues,
                ValidationIssueKind.Component, ValidationIssueKind.MisroutedComponent);
            return groups;
        }

        /// <summary>Adds one group if there is at least one problem of its kind — an empty
        /// group is not shown at all, it would only tell the reader about a thing that is fine.</summary>
        /// <param name="title">The group's title, from the page's cultured strings.</param>
        /// <param name="hint">The group's hint, from the page's cultured strings.</param>
        private static void AddGroup(
            List<ValidationGroup> groups,
            string title,
            string glyph,
            string hint,
            IReadOnlyList<ValidationIssue> issues,
            params ValidationIssueKind[] kinds)
        {
            // A kind listed by no AddGroup call lands in no group, so its issues are not shown
            // although IssueCount, which sums the groups, also leaves them out.
            var picked = issues.Where(issue => kinds.Contains(issue.Kind)).ToList();
            if (picked.Count > 0)
            {
                groups.Add(new ValidationGroup(title, glyph, hint, picked));
            }
        }

        /// <summary>
        /// ConvertFromUtf32 throws for a surrogate or a value above 0x10FFFF, so a bad code point
        /// fails when the class is first used.
        /// </summary>
        private static string G(int codePoint) => char.ConvertFromUtf32(codePoint);

        public void Dispose() => _validator.Changed -= OnChanged;

        /// <summary>One group of problems as the page shows it: its title, glyph, hint and rows.</summary>
        private sealed record ValidationGroup(string Title, string Glyph, string Hint, IReadOnlyList<ValidationIssue> Issues);
    }
}
