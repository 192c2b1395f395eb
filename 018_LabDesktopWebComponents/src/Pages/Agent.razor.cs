using System.ComponentModel;
using System.Net;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using ComCfg = Lab.Desktop.Domain.Components.Communication.Abstractions;
using Settings = Lab.Desktop.Domain.Features.Settings;

namespace Lab.Desktop.Web.Components.Pages;

/// <summary>
/// The MCP page — how an AI tool client connects to the station's MCP server, and which capability
/// areas it may use.
///
/// * the page sections are Access, Connect, Allowed areas, each keyed by a name of its own;
/// * the tally is a summary of every capability, spelled out and coloured per tier;
/// * the client tabs — Claude, Codex, Gemini CLI, Copilot, Other — rebind the detail panel below them,
///   and each capability toggle shows its tier before the switch;
/// * while access is off, or the station is read-only, the toggles are disabled.
/// </summary>
[Authorize(Policy = "AgentManage")]
[Layout(typeof(AppShell))]
[Route("/agent")]
public class Agent : ObservingComponent
{
    /// <summary>The client tabs, in their fixed order.</summary>
    internal static readonly IReadOnlyList<AiClient> Clients =
        [AiClient.Claude, AiClient.Codex, AiClient.GeminiCli, AiClient.Copilot, AiClient.Other];

    /// <summary>The number of capability toggles on this page.</summary>
    private const int TotalCapabilities = 16;

    [Inject] private IStringLocalizer<AgentStrings> L { get; set; } = null!;

    /// <summary>
    /// The application vocabulary glossary, injected so a domain refusal can be translated at this
    /// boundary.
    /// </summary>
    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = null!;

    [Inject] private IMcpSettingsService Mcp { get; set; } = null!;

    /// <summary>
    /// The shared read-only coordinator.
    /// <para/>
    /// While <see cref="IStationMutationBoundary.IsReadOnly"/> holds, the controls are disabled; the write
    /// is refused again at <see cref="ApplyMcpSettingAsync"/> so a toggle already on screen cannot fire it.
    /// </summary>
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;

    /// <summary>
    /// Where a refused or failed write is reported — the live feedback surface the pages share.
    /// </summary>
    [Inject] private IActionFeed Feed { get; set; } = null!;

    /// <summary>The browser surface — clipboard copies and messages to the hosting shell.</summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>The web access settings — the web port is one of the values the MCP port must not take.</summary>
    [Inject] private IWebAccessSettingsService WebAccess { get; set; } = null!;

    /// <summary>
    /// The shared station configuration — its pending gateway port is one of the values the MCP port must
    /// not take.
    /// </summary>
    [Inject] private ComCfg.IServerConfiguration ServerConfig { get; set; } = null!;

    /// <summary>The Modbus server's configured port — another value the MCP port must not take.</summary>
    [Inject] private ComCfg.IModbusServerService StationModbusServer { get; set; } = null!;

    /// <summary>The MQTT broker's configured port — another value the MCP port must not take.</summary>
    [Inject] private ComCfg.IStationBrokerService StationMqttBroker { get; set; } = null!;

    /// <summary>Asks whether a port is free to bind.</summary>
    [Inject] private IListenPortProbe PortProbe { get; set; } = null!;

    /// <summary>The port clash's wording.</summary>
    [Inject] private IStringLocalizer<SettingsStrings> PortText { get; set; } = null!;

    /// <summary>The one gate on who may command the station from a browser.</summary>
    [Inject] private WebCommandGate Gate { get; set; } = null!;

    /// <remarks>
    /// Observes the MCP settings and the station's read-only state, so a change made elsewhere is drawn
    /// here too.
    /// </remarks>
    protected override void OnInitialized()
    {
        // Observe pairs each subscription with its removal, so the handlers are taken off when the
        // component is disposed.
        Observe(handler => Mcp.Changed += handler, handler => Mcp.Changed -= handler);

        // Redraw when the station's read-only state changes, so the switches disable themselves at once.
        Observe(
            handler => StationMutations.Changed += handler,
            handler => StationMutations.Changed -= handler);
    }

    /// <summary>
    /// Whether the station is read-only, resolved on demand from the coordinator.
    /// </summary>
    private bool StationReadOnly => StationMutations.IsReadOnly;

    /// <summary>
    /// This is null while access is on. A null Tooltip is passed to the copy button and the port
    /// field, which then show none.
    /// </summary>
    private string? AccessOffReason => Mcp.Settings.Enabled ? null : L["Access_OffReason"].Value;

    /// <summary>
    /// Applies an edit to the MCP settings, refusing it outright while the station is read-only.
    /// <para/>
    /// Every control on this page that writes <see cref="IMcpSettingsService"/> routes through here, so the
    /// read-only rule is one decision placed in front of the service rather than a switch to remember on
    /// each capability toggle.
    /// </summary>
    /// <param name="update">The write, deferred so a refused edit never reaches the service at all.</param>
    private async Task ApplyMcpSettingAsync(Func<Task> update)
    {
        // Refuse before writing anything.
        var block = StationMutations.MutationBlockReason;
        // Refusing here, before update is ever invoked, means nothing reaches the service while
        // the station is read-only. This holds even for a switch that was drawn enabled before the
        // state changed.
        if (block is not null)
        {
            // The refusal goes to the shared feed because this method has no field of its own to
            // show it beside.
            Feed.Report(block, isError: true);

            return;
        }

        try
        {
            // Only StationReadOnlyException is caught here. Any other failure from the service is
            // passed on to the caller unchanged.
            await update();
        }
        catch (StationReadOnlyException ex)
        {
            // The write was already in flight when the station became read-only.
            Feed.Report(StationLockRefusalText.StationReadOnly(ex, Vocabulary), isError: true);
        }
    }

    /// The tier identifiers, for a style hook — never shown.
    private static string TierKey(CapTier tier) => tier switch
    {
        CapTier.Read => "read",
        CapTier.Configure => "configure",
        CapTier.Operate => "operate",
        _ => "restore",
    };

    /// The tier title, spelled out — the colour is never the whole of the signal.
    private string TierLabel(CapTier tier) => tier switch
    {
        CapTier.Read => L["Tier_Read"],
        CapTier.Configure => L["Tier_Configure"],
        CapTier.Operate => L["Tier_Operate"],
        _ => L["Tier_Restore"],
    };

    /// <summary>
    /// This is a short alias for the current settings. It is read afresh on every access, so each
    /// render sees the latest values.
    /// </summary>
    private McpSettings S => Mcp.Settings;

    /// <summary>
    /// How many capabilities of each tier are currently allowed.
    ///
    /// The tally summarises the toggles, it never contradicts them. Sixteen capabilities in total.
    /// Groups: Connector 3, Logic 3, Logs 1, Dashboard 1, Process 3, UI Automation 1, Backups 2,
    /// Settings 1, Reports 1.
    /// </summary>
    private int ReadOpen => Count(S.ConnectorReadEnabled, S.LogicReadEnabled, S.LogsReadEnabled,
        S.ProcessReadEnabled, S.ReportsDraftEnabled);

    /// <summary>
    /// BackupManage and SettingsManage count as configure. BuildAreasCard renders them with
    /// CapTier.Configure as well.
    /// </summary>
    private int ConfigureOpen => Count(S.ConnectorConfigureEnabled, S.LogicConfigureEnabled,
        S.DashboardConfigureEnabled, S.ProcessConfigureEnabled, S.BackupManageEnabled,
        S.SettingsManageEnabled);

    /// <summary>
    /// ServerOperateEnabled is the flag behind the Connector group's operate row. UiAutomate counts
    /// here too.
    /// </summary>
    private int OperateOpen => Count(S.LogicOperateEnabled, S.ServerOperateEnabled,
        S.ProcessOperateEnabled, S.UiAutomateEnabled);

    /// <summary>
    /// Restore has a single member, so this is either 0 or 1.
    /// </summary>
    private int RestoreOpen => Count(S.BackupRestoreEnabled);

    /// <summary>
    /// With every toggle on, this is 5 + 6 + 4 + 1 = 16, which equals TotalCapabilities. Adding a
    /// toggle means adding its flag to one tier count and raising that constant.
    /// </summary>
    private int TotalOpen => ReadOpen + ConfigureOpen + OperateOpen + RestoreOpen;

    /// <summary>The toggles that would act on the station itself, not on its desired configuration.</summary>
    private int LiveWrite => OperateOpen + RestoreOpen;

    /// <summary>
    /// The result runs from 0 to the number of flags passed. Count(true, false, true) is 2.
    /// </summary>
    private static int Count(params bool[] flags)
    {
        var count = 0;
        foreach (var flag in flags)
        {
            if (flag)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Each tool client's name. Proper names stay outside the string catalogue; only "Other" is
    /// localised.
    /// </summary>
    internal static string ClientName(AiClient client, IStringLocalizer text) => client switch
    {
        AiClient.Claude => "Claude",
        AiClient.Codex => "Codex",
        AiClient.GeminiCli => "Gemini CLI",
        AiClient.Copilot => "GitHub Copilot",
        _ => text["Connect_ClientOther"],
    };

    /// <summary>
    /// The id is built from the enum name, for example "agent-client-GeminiCli". The tab panel's
    /// aria-labelledby reuses this method, so the two always match.
    /// </summary>
    private static string PillId(AiClient client) => $"agent-client-{client}";

    /// <summary>
    /// A boolean as its ARIA attribute string — <c>false</c>/<c>true</c> belong on the wire, not in the
    /// language catalogue, so this is formatting rather than interface text.
    /// </summary>
    private static string Aria(bool value) => value ? "true" : "false";

    /// <summary>
    /// The default enum value is Claude (0), so the Claude tab is the one selected when the page
    /// opens.
    /// </summary>
    private AiClient _client;

    private void SelectClient(AiClient client) => _client = client;

    /// <summary>
    /// The port field's own refusal, or null — kept apart from <see cref="McpSettings.Port"/>.
    ///
    /// The shared settings value is the port the endpoint URL is built from, so a refused number is never
    /// stored there; the refusal is shown beside the field instead, and cleared once a port is accepted.
    /// </summary>
    private string? _portRefusal;

    /// <summary>
    /// The port field's key, advanced when the typed value is refused.
    ///
    /// The field is two-way bound, and a Blazor bind only renders the value back when it changes. Keying
    /// the field on this counter re-creates it with the stored value, so a refused number does not stay
    /// on screen as though it applied.
    /// </summary>
    private int _portFieldRevision;

    /// <summary>
    /// Commits the MCP port edit — refusing a port the web access, the gateway or the broker holds, or
    /// one that is not free. A refusal leaves the stored port untouched and re-renders the field at it.
    /// </summary>
    private async Task CommitPortAsync(int port)
    {
        // Committing the port that is already stored only clears any refusal shown beside the
        // field. It does not run the clash check or write to the service.
        if (port == Mcp.Settings.Port)
        {
            _portRefusal = null;

            return;
        }

        // The next boot's gateway port, which for a configuration change pending a restart is not yet
        // the running one.
        var refusal = StationPortRefusal.Of(
            port,
            webPort: WebAccess.Settings.EffectiveWebPort,
            agentPort: null,
            opcUaPort: ServerConfig.Port,
            PortProbe.IsFree(port),
            PortText,
            modbusPort: StationModbusServer.Configuration.Port,
            brokerPort: StationMqttBroker.Configuration.Port);

        if (refusal is not null)
        {
            // The refusal is kept apart from the settings value. The endpoint URL and every
            // snippet built from it keep showing the port that was last accepted.
            _portRefusal = refusal;
            // Advancing the key makes the next render build a new number field that shows the
            // stored port. Without it, the refused number would stay on screen, because a bound
            // field only re-renders when its value changes. The stored port has not changed here.
            _portFieldRevision++;

            return;
        }

        // The old refusal is cleared before the write. A write that ApplyMcpSettingAsync turns
        // away is then reported in the feed, not beside the field.
        _portRefusal = null;
        await ApplyMcpSettingAsync(() => Mcp.UpdateAsync(port: port));
    }

    /// <summary>
    /// The address a client connects to.
    /// </summary>
    private string Endpoint => $"http://127.0.0.1:{Mcp.Settings.Port}/mcp";

    /// <summary>
    /// The command embeds Endpoint, so it follows the stored port and changes with it.
    /// </summary>
    private string ConnectCommandLine => "claude mcp add --transport http ganterlab " + Endpoint;

    /// <summary>
    /// This snippet and the CLI one below differ only in the top-level key, "servers" here and
    /// "mcpServers" there. Each is shown under its own route.
    /// </summary>
    private string CopilotConfigSnippet =>
        "{\n"
        + "  \"servers\": {\n"
        + "    \"ganterlab\": {\n"
        + "      \"type\": \"http\",\n"
        + "      \"url\": \"" + Endpoint + "\"\n"
        + "    }\n"
        + "  }\n"
        + "}";

    private string CopilotCliConfigSnippet =>
        "{\n"
        + "  \"mcpServers\": {\n"
        + "    \"ganterlab\": {\n"
        + "      \"type\": \"http\",\n"
        + "      \"url\": \"" + Endpoint + "\"\n"
        + "    }\n"
        + "  }\n"
        + "}";

    /// <summary>
    /// This snippet gives the address under "httpUrl" and has no "type" entry.
    /// </summary>
    private string GeminiCliConfigSnippet =>
        "{\n"
        + "  \"mcpServers\": {\n"
        + "    \"ganterlab\": {\n"
        + "      \"httpUrl\": \"" + Endpoint + "\"\n"
        + "    }\n"
        + "  }\n"
        + "}";

    /// <summary>
    /// This one is TOML rather than JSON: a table header followed by a url key.
    /// </summary>
    private string CodexConfigSnippet =>
        "[mcp_servers.ganterlab]\n"
        + "url = \"" + Endpoint + "\"";

    /// <summary>
    /// Each tool client's proper name — never localised.
    /// </summary>
    private const string ClaudeName = "Claude";

    private const string CodexName = "Codex";
    private const string GeminiCliName = "Gemini CLI";
    private const string CopilotName = "GitHub Copilot";

    /// <summary>The product each connection route is written for, as shown above its steps.</summary>
    internal const string ClaudeChatProduct = "Claude Chat (Desktop App)";

    internal const string ClaudeCodeProduct = "Claude Code (CLI/Desktop App)";
    internal const string CodexProduct = "Codex (CLI / IDE)";
    internal const string CopilotVsCodeProduct = "GitHub Copilot (VS Code)";
    internal const string CopilotCliProduct = "GitHub Copilot (CLI)";

    /// <summary>
    /// A glance-size mark shown on each client tab.
    /// </summary>
    internal static readonly string ClientMarkGlyph = char.ConvertFromUtf32(0xEE6D);

    /// <summary>
    /// The button's label is matched on the exact copied text. Copying the endpoint in one place
    /// therefore marks every copy button whose value is the same string.
    /// </summary>
    private string CopyLabel(string value) => _copiedValue == value
        ? L["Access_Copied"]
        : L["Access_CopyUrl"];

    // ── Copy feedback ─────────────────────────────────────────────────────────

    private string? _copiedValue;
    private CancellationTokenSource? _copyCts;

    private string StationOnlyNote => L["Access_StationOnly"];

    private bool IsStation => Gate.IsLocal;

    private Task InstallClaudeBundleAsync() => RunNativeBundleActionAsync(
        "install-mcp-bundle",
        L["Bundle_HandingToClaude"]);

    private Task SaveClaudeBundleAsync() => RunNativeBundleActionAsync(
        "save-mcp-bundle",
        L["Bundle_OpeningSaveDialog"]);

    private async Task RunNativeBundleActionAsync(string type, string asked)
    {
        // The station-only rule is checked again here. The button is disabled off-station, but a
        // button drawn earlier could still fire.
        if (!IsStation)
        {
            Feed.Report(StationOnlyNote, isError: true);

            return;
        }

        // The "asked" message is reported before the host is messaged. A shell that does not
        // answer then adds a separate error after it.
        Feed.Report(asked, isError: false);

        // PostHostMessageAsync returns false when the guarded interop call does not go through.
        // Only that case reports the shell's silence.
        if (!await PostHostMessageAsync(type))
        {
            Feed.Report(L["Bundle_ShellDidNotAnswer"], isError: true);
        }
    }

    private Task<bool> PostHostMessageAsync(string type, string? payload = null) =>
        InteropGuard.OptionalAsync(() => JS.InvokeVoidAsync(
            "fentatiaSettings.postHost",
            type,
            payload).AsTask());

    /// <summary>
    /// Only the path is HTML-encoded. The localised sentence around it is cast to MarkupString and
    /// rendered as raw markup.
    /// </summary>
    private MarkupString OpenFileStep(string path)
        => (MarkupString)L["Connect_OpenFile", $"<code class=\"agent-path\">{Escaped(path)}</code>"].Value;

    /// <summary>
    /// Encoding keeps a path containing &lt;, &gt; or &amp; from being read as markup inside the
    /// code element.
    /// </summary>
    private static string Escaped(string value) => WebUtility.HtmlEncode(value);

    /// <remarks>
    /// Copies through the shell's clipboard bridge, and flashes the confirmation only when the copy took.
    /// </remarks>
    private async Task CopyAsync(string text)
    {
        var ok = false;
        // ok starts false. The confirmation flashes only when the clipboard call runs and returns
        // true. A copy that fails or is never answered leaves the button label as it is.
        await InteropGuard.OptionalAsync(async () => ok =
            await JS.InvokeAsync<bool>("fentatiaClipboard.copy", text));

        if (ok)
        {
            await FlashCopiedAsync(text);
        }
    }

    private async Task FlashCopiedAsync(string value)
    {
        // Cancel and drop any earlier flash first, so its pending delay cannot clear the
        // confirmation of a newer copy halfway through. Each copy gets its own token, and only the
        // most recent one can reach the clearing step.
        _copyCts?.Cancel();
        _copyCts?.Dispose();
        _copyCts = new CancellationTokenSource();
        var token = _copyCts.Token;

        _copiedValue = value;
        // InvokeAsync marshals the redraw onto the renderer's context. After the awaits above and
        // the delay below, this method may no longer be running on it.
        await InvokeAsync(StateHasChanged);

        try
        {
            // The confirmation stays up for 1.5 seconds. A newer copy or Dispose cancels the wait,
            // and the cancellation is swallowed below, so a cancelled flash leaves _copiedValue to
            // whoever replaced it.
            await Task.Delay(TimeSpan.FromMilliseconds(1500), token);
            _copiedValue = null;
            await InvokeAsync(StateHasChanged);
        }
        catch (TaskCanceledException)
        {
        }
    }

    // ── Rendering ─────────────────────────────────────────────────────────────

    /// <summary>A block of copyable text with its copy button.</summary>
    private RenderFragment CodeSnippet(string text, string copyLabel, bool wrap) => builder =>
    {
        // The copied state is read when the fragment renders. The label therefore changes only
        // through the StateHasChanged calls in FlashCopiedAsync.
        var copied = _copiedValue == text;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "agent-snippet");
        builder.OpenElement(2, "pre");
        builder.AddAttribute(3, "class", wrap ? "agent-code wrap" : "agent-code");
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.OpenComponent<Button>(5);
        builder.AddComponentParameter(6, "Class", "agent-copy-btn");
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create(this, () => CopyAsync(text)));
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
            content.AddContent(0, copied ? L["Access_Copied"].Value : copyLabel)));
        builder.CloseComponent();
        builder.CloseElement();
    };

    /// <summary>One capability row: its tier, its text, and its switch.</summary>
    private RenderFragment AreaToggle(
        string labelKey,
        string descriptionKey,
        CapTier tier,
        bool value,
        Func<bool, Task> setter) => builder =>
    {
        var label = L[labelKey].Value;
        // Sequence numbers are fixed per source position so Blazor can diff the rows between
        // renders. Keep them constant and in increasing order within this builder.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "agent-cap-row");
        builder.AddAttribute(2, "data-tour", TourMarkOf(labelKey));
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "agent-tier agent-tier-" + TierKey(tier));
        builder.AddContent(5, TierLabel(tier));
        builder.CloseElement();
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "agent-cap-text");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "field-label");
        builder.AddContent(10, label);
        builder.CloseElement();
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "field-description");
        builder.AddContent(13, L[descriptionKey].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "agent-cap-control");
        builder.OpenComponent<Switch>(16);
        builder.AddComponentParameter(17, "Value", value);
        builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create(this, setter));
        // A capability switch is disabled both while the station is read-only and while access is
        // off. The master switch in BuildAccessCard checks only the read-only state, so access can
        // always be turned back on.
        builder.AddComponentParameter(19, "Disabled", StationReadOnly || !Mcp.Settings.Enabled);
        builder.AddComponentParameter(20, "AriaLabel", label);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>The guided-tour mark a capability row carries, if any.</summary>
    private static string? TourMarkOf(string labelKey) =>
        labelKey == "Areas_ProcessOperateLabel" ? "agent-operates" : null;

    /// <summary>One tier's entry in the tally: its swatch, its count and its title.</summary>
    private RenderFragment TallyItem(CapTier tier, int count) => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "agent-tally-item");
        builder.OpenElement(2, "span");
        // The tier's swatch is marked "lit" only when at least one capability of that tier is
        // allowed.
        builder.AddAttribute(3, "class", "agent-tally-dot agent-tier-" + TierKey(tier) + (count > 0 ? " lit" : string.Empty));
        builder.CloseElement();
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "agent-tally-count");
        builder.AddContent(6, count);
        builder.CloseElement();
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "agent-tally-label");
        builder.AddContent(9, TierLabel(tier));
        builder.CloseElement();
        builder.CloseElement();
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ScrollPageLayout>(0);
        builder.AddComponentParameter(1, "PageTitle", L["Page_Title"].Value);
        builder.AddComponentParameter(2, "PageDescription", L["Page_Description"].Value);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(page =>
        {
            // The first argument is the section's key. It stays a fixed English name, while the
            // shown name comes from the catalogue.
            page.AddContent(0, SectionCard("Access", L["Access_Section"], null, BuildAccessCard));
            page.AddContent(1, SectionCard("Connect", L["Connect_Section"], L["Connect_Title"], BuildConnectCard));
            page.AddContent(2, SectionCard("Allowed areas", L["Areas_Section"], null, BuildAreasCard));
        }));
        builder.CloseComponent();
    }

    /// <summary>A page section whose content sits on one card.</summary>
    private static RenderFragment SectionCard(string key, string name, string? title, RenderFragment content) => builder =>
    {
        builder.OpenComponent<ScrollSection>(0);
        builder.AddComponentParameter(1, "Key", key);
        builder.AddComponentParameter(2, "Name", name);
        if (title is not null)
        {
            builder.AddComponentParameter(3, "Title", title);
        }

        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<Card>(0);
            section.AddComponentParameter(1, "ChildContent", content);
            section.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private void BuildAccessCard(RenderTreeBuilder builder)
    {
        var enabled = Mcp.Settings.Enabled;

        builder.OpenComponent<SettingRow>(0);
        builder.AddComponentParameter(1, "Label", L["Access_EnableLabel"].Value);
        builder.AddComponentParameter(2, "DescriptionText", L["Access_EnableDescription"].Value);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenElement(0, "span");
            // When access is off this adds null, which renders as the bare "agent-state " class.
            // Only "on" changes the styling.
            row.AddAttribute(1, "class", "agent-state " + (enabled ? "on" : null));
            row.AddAttribute(2, "data-tour", "agent-explains");
            row.AddMarkupContent(3, "<span class=\"agent-state-dot\"></span>");
            row.AddContent(4, enabled ? L["Access_StateOpen"].Value : L["Access_StateSealed"].Value);
            row.CloseElement();
            row.OpenComponent<Switch>(5);
            row.AddComponentParameter(6, "Value", enabled);
            row.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<bool>(this,
                v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(v))));
            // Only the read-only state disables this switch. Access off must stay switchable, or
            // it could never be turned back on from here.
            row.AddComponentParameter(8, "Disabled", StationReadOnly);
            row.AddComponentParameter(9, "AriaLabel", L["Access_EnableLabel"].Value);
            row.CloseComponent();
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(4, "<hr class=\"divider\" style=\"margin:var(--space-3) 0\">");

        builder.OpenElement(5, "div");
        // Blazor leaves out an attribute whose value is null. While access is on, this div carries
        // no class at all.
        builder.AddAttribute(6, "class", enabled ? null : "agent-disabled");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "agent-field-label");
        builder.AddContent(9, L["Access_EndpointLabel"].Value);
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "agent-snippet");
        builder.AddAttribute(12, "style", "margin-top:var(--space-2)");
        builder.OpenElement(13, "pre");
        builder.AddAttribute(14, "class", "agent-code wrap");
        builder.AddContent(15, Endpoint);
        builder.CloseElement();
        builder.OpenComponent<Button>(16);
        builder.AddComponentParameter(17, "Class", "agent-copy-btn");
        builder.AddComponentParameter(18, "Disabled", !enabled);
        builder.AddComponentParameter(19, "Tooltip", AccessOffReason);
        builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create(this, () => CopyAsync(Endpoint)));
        builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(label => label.AddContent(0, CopyLabel(Endpoint))));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "field-description");
        builder.AddAttribute(24, "style", "margin-top:var(--space-2)");
        builder.AddContent(25, L["Access_EndpointDescription"].Value);
        builder.CloseElement();

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "agent-tally");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "agent-tally-items");
        builder.AddContent(30, TallyItem(CapTier.Read, ReadOpen));
        builder.AddContent(31, TallyItem(CapTier.Configure, ConfigureOpen));
        builder.AddContent(32, TallyItem(CapTier.Operate, OperateOpen));
        builder.AddContent(33, TallyItem(CapTier.Restore, RestoreOpen));
        builder.CloseElement();
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "field-description agent-tally-sub");
        builder.AddContent(36, L["Access_TallyOpen", TotalOpen, TotalCapabilities].Value);
        // The live-write note appears only when an operate or restore capability is open. These
        // are the ones that act on the station itself.
        if (LiveWrite > 0)
        {
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "agent-tally-live");
            builder.AddContent(39, L["Access_TallyLiveWrite", LiveWrite].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<SettingRow>(40);
        builder.AddComponentParameter(41, "Label", L["Access_PortLabel"].Value);
        builder.AddComponentParameter(42, "Class", "agent-port-row");
        builder.AddComponentParameter(43, "DescriptionText", L["Access_PortDescription"].Value);
        builder.AddComponentParameter(44, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<NumberField<int>>(0);
            row.AddComponentParameter(1, "Value", Mcp.Settings.Port);
            row.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<int>(this, CommitPortAsync));
            // The field accepts only ports from 1024 through 65535. Within that range, the clash
            // with other station ports is checked separately in CommitPortAsync.
            row.AddComponentParameter(3, "Min", (double?)1024);
            row.AddComponentParameter(4, "Max", (double?)65535);
            // The port can only be edited while access is on and the station is writable. The same
            // two conditions gate the capability switches.
            row.AddComponentParameter(5, "Disabled", !Mcp.Settings.Enabled || StationReadOnly);
            row.AddComponentParameter(6, "Tooltip", AccessOffReason);
            row.AddComponentParameter(7, "Class", "agent-port");
            // The key comes from _portFieldRevision. When it changes, Blazor throws away the old
            // field instance and builds a new one at Mcp.Settings.Port. Keep this call in the same
            // render position as the field it keys.
            row.SetKey(_portFieldRevision);
            row.CloseComponent();

            if (_portRefusal is { } refusal)
            {
                row.OpenElement(8, "div");
                row.AddAttribute(9, "class", "ui-note-caution");
                row.AddAttribute(10, "role", "alert");
                row.AddContent(11, refusal);
                row.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void BuildConnectCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "agent-clients");
        builder.AddAttribute(2, "role", "tablist");
        builder.AddAttribute(3, "aria-label", L["Connect_PickerLabel"].Value);
        builder.AddAttribute(4, "data-tour", "agent-connect");
        foreach (var client in Clients)
        {
            // Exactly one tab is active, the one equal to _client. Selecting a tab only sets the
            // field, and the event's redraw rebinds the panel.
            var selected = _client == client;
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "role", "tab");
            builder.AddAttribute(8, "id", PillId(client));
            builder.AddAttribute(9, "class", "agent-client " + (selected ? "active" : null));
            // The ARIA value must be the literal "true" or "false". A localised word here would
            // break the attribute.
            builder.AddAttribute(10, "aria-selected", Aria(selected));
            builder.AddAttribute(11, "aria-controls", "agent-client-panel");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectClient(client)));
            builder.OpenComponent<Icon>(13);
            builder.AddComponentParameter(14, "Glyph", ClientMarkGlyph);
            builder.AddComponentParameter(15, "Size", 15);
            builder.AddComponentParameter(16, "Class", "agent-client-mark");
            builder.CloseComponent();
            builder.OpenElement(17, "span");
            builder.AddContent(18, ClientName(client, L));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "agent-client-panel");
        builder.AddAttribute(21, "id", "agent-client-panel");
        builder.AddAttribute(22, "role", "tabpanel");
        // The panel is labelled by the selected tab's id from PillId. A screen reader announces
        // the tab that is active.
        builder.AddAttribute(23, "aria-labelledby", PillId(_client));

        // Each case fills the single shared panel. A value not listed here leaves the panel empty.
        switch (_client)
        {
            case AiClient.Claude:
                builder.AddContent(24, Principle(L["Connect_ClaudeSplit"]));
                builder.AddContent(25, Route(L["Connect_KindChatApp"], ClaudeChatProduct, L["Connect_ClaudeChatLead"],
                [
                    Step(L["Connect_ClaudeInstallStep"],
                        StepAction(BuildBundleButtons, "ui-inline agent-step-action"),
                        IsStation ? null : Description(StationOnlyNote)),
                    Step(L["Connect_ClaudeConfirmStep"], Description(L["Connect_ClaudeConfirmDescription"])),
                ]));
                builder.AddContent(26, Route(L["Connect_KindCommandLine"], ClaudeCodeProduct, null,
                [
                    Step(L["Connect_ClaudeRunStep"],
                        StepAction(CodeSnippet(ConnectCommandLine, L["Connect_CopyCommand"], true))),
                    Step(L["Connect_ClaudeAskStep"]),
                ]));
                break;

            case AiClient.Codex:
                builder.AddContent(27, Route(L["Connect_KindCommandLine"], CodexProduct, L["Connect_CodexLead"],
                [
                    Step(OpenFileStep("~/.codex/config.toml"), Description(L["Connect_CodexNote"])),
                    Step(L["Connect_AddServer"],
                        StepAction(CodeSnippet(CodexConfigSnippet, L["Connect_CopyConfig"], false))),
                ]));
                break;

            case AiClient.GeminiCli:
                builder.AddContent(28, Route(L["Connect_KindCommandLine"], GeminiCliName, L["Connect_GeminiLead"],
                [
                    Step(OpenFileStep("~/.gemini/settings.json")),
                    Step(L["Connect_AddServer"],
                        StepAction(CodeSnippet(GeminiCliConfigSnippet, L["Connect_CopyConfig"], false))),
                ]));
                break;

            case AiClient.Copilot:
                builder.AddContent(29, Route(L["Connect_KindEditor"], CopilotVsCodeProduct, null,
                [
                    Step(OpenFileStep(".vscode/mcp.json"), Description(L["Connect_CopilotVsCodeNote"])),
                    Step(L["Connect_AddServer"],
                        StepAction(CodeSnippet(CopilotConfigSnippet, L["Connect_CopyConfig"], false))),
                    Step(L["Connect_CopilotEnableStep"]),
                ]));
                builder.AddContent(30, Route(L["Connect_KindCommandLine"], CopilotCliProduct, null,
                [
                    Step(OpenFileStep("~/.copilot/mcp-config.json"), Description(L["Connect_CopilotCliNote"])),
                    Step(L["Connect_AddServer"],
                        StepAction(CodeSnippet(CopilotCliConfigSnippet, L["Connect_CopyConfig"], false))),
                ]));
                break;

            case AiClient.Other:
                builder.AddContent(31, Route(L["Connect_KindAnyClient"], L["Connect_OtherName"], L["Connect_OtherLead"],
                [
                    Step(L["Connect_OtherPointStep"],
                        Description(L["Connect_OtherPointDescription"]),
                        StepAction(CodeSnippet(Endpoint, L["Access_CopyUrl"], true))),
                ],
                Principle(L["Connect_OtherPrinciple"])));
                break;
        }

        builder.CloseElement();
    }

    /// <summary>The install and save buttons for the Claude desktop bundle — station only.</summary>
    private void BuildBundleButtons(RenderTreeBuilder builder)
    {
        // The same IsStation test drives both Disabled and the tooltip. An off-station button is
        // disabled and shows the reason why.
        var tooltip = IsStation ? null : StationOnlyNote;

        builder.OpenComponent<Button>(0);
        builder.AddComponentParameter(1, "Accent", true);
        builder.AddComponentParameter(2, "Disabled", !IsStation);
        builder.AddComponentParameter(3, "Tooltip", tooltip);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create(this, InstallClaudeBundleAsync));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(label =>
            label.AddContent(0, L["Connect_ClaudeInstallButton"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<Button>(6);
        builder.AddComponentParameter(7, "Disabled", !IsStation);
        builder.AddComponentParameter(8, "Tooltip", tooltip);
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create(this, SaveClaudeBundleAsync));
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(label =>
            label.AddContent(0, L["Connect_ClaudeSaveAs"].Value)));
        builder.CloseComponent();
    }

    /// <summary>One connection route: its kind, the product it is for, an optional lead, and its steps.</summary>
    private static RenderFragment Route(
        string kind,
        string name,
        string? lead,
        RenderFragment[] steps,
        RenderFragment? footer = null) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "agent-route");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "eyebrow agent-route-kind");
        builder.AddContent(4, kind);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "agent-route-name");
        builder.AddContent(7, name);
        builder.CloseElement();
        if (lead is not null)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "field-description agent-route-lead");
            builder.AddContent(10, lead);
            builder.CloseElement();
        }

        builder.OpenElement(11, "ol");
        builder.AddAttribute(12, "class", "agent-steps");
        // Every step uses the same sequence number inside the loop. The steps are not keyed, so
        // they are matched by their order.
        foreach (var step in steps)
        {
            builder.AddContent(13, step);
        }

        builder.CloseElement();
        if (footer is not null)
        {
            builder.AddContent(14, footer);
        }

        builder.CloseElement();
    };

    /// <summary>
    /// A string title is rendered as encoded text. The MarkupString overload below renders its
    /// title as HTML, which OpenFileStep relies on.
    /// </summary>
    private static RenderFragment Step(string title, params RenderFragment?[] parts) =>
        StepItem(builder => builder.AddContent(0, title), parts);

    private static RenderFragment Step(MarkupString title, params RenderFragment?[] parts) =>
        StepItem(builder => builder.AddContent(0, title), parts);

    /// <summary>One numbered step: its title, then whatever notes and actions it carries.</summary>
    private static RenderFragment StepItem(RenderFragment title, RenderFragment?[] parts) => builder =>
    {
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "agent-step");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "agent-step-title");
        builder.AddContent(4, title);
        builder.CloseElement();
        foreach (var part in parts)
        {
            // A null part is skipped. This lets a call pass a conditional note, such as the
            // station-only note, without a branch.
            if (part is not null)
            {
                builder.AddContent(5, part);
            }
        }

        builder.CloseElement();
    };

    private static RenderFragment StepAction(RenderFragment content, string cssClass = "agent-step-action") => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, content);
        builder.CloseElement();
    };

    private static RenderFragment Description(string text) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field-description");
        builder.AddContent(2, text);
        builder.CloseElement();
    };

    private static RenderFragment Principle(string text) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-principle");
        builder.AddContent(2, text);
        builder.CloseElement();
    };

    private static RenderFragment Eyebrow(string text) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eyebrow agent-eyebrow");
        builder.AddContent(2, text);
        builder.CloseElement();
    };

    private void BuildAreasCard(RenderTreeBuilder builder)
    {
        // The banner explains why the list is dimmed. The toggles are still drawn below it, so
        // their stored values stay visible.
        if (!Mcp.Settings.Enabled)
        {
            builder.OpenComponent<Banner>(0);
            builder.AddComponentParameter(1, "Severity", Banner.BannerSeverity.Info);
            builder.AddComponentParameter(2, "Title", L["Access_OffReason"].Value);
            builder.CloseComponent();
        }

        builder.OpenElement(3, "div");
        // The areas are dimmed while access is off or the station is read-only. This matches the
        // switches' own Disabled rule in AreaToggle.
        builder.AddAttribute(4, "class", Mcp.Settings.Enabled && !StationReadOnly ? null : "agent-disabled");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "field-description agent-areas-intro");
        builder.AddAttribute(7, "data-tour", "agent-builds");
        builder.AddContent(8, L["Areas_Intro"].Value);
        builder.CloseElement();

        builder.AddContent(9, Eyebrow(L["Areas_GroupConnector"]));
        builder.AddContent(10, AreaToggle("Areas_ConnectorReadLabel", "Areas_ConnectorReadDescription", CapTier.Read,
            S.ConnectorReadEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(connectorRead: v))));
        builder.AddContent(11, AreaToggle("Areas_ConnectorConfigureLabel", "Areas_ConnectorConfigureDescription", CapTier.Configure,
            S.ConnectorConfigureEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(connectorConfigure: v))));
        builder.AddContent(12, AreaToggle("Areas_ConnectorOperateLabel", "Areas_ConnectorOperateDescription", CapTier.Operate,
            S.ServerOperateEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(serverOperate: v))));

        builder.AddContent(13, Eyebrow(L["Areas_GroupLogic"]));
        builder.AddContent(14, AreaToggle("Areas_LogicReadLabel", "Areas_LogicReadDescription", CapTier.Read,
            S.LogicReadEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(logicRead: v))));
        builder.AddContent(15, AreaToggle("Areas_LogicConfigureLabel", "Areas_LogicConfigureDescription", CapTier.Configure,
            S.LogicConfigureEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(logicConfigure: v))));
        builder.AddContent(16, AreaToggle("Areas_LogicOperateLabel", "Areas_LogicOperateDescription", CapTier.Operate,
            S.LogicOperateEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(logicOperate: v))));

        builder.AddContent(17, Eyebrow(L["Areas_GroupLogs"]));
        builder.AddContent(18, AreaToggle("Areas_LogsReadLabel", "Areas_LogsReadDescription", CapTier.Read,
            S.LogsReadEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(logsRead: v))));

        builder.AddContent(19, Eyebrow(L["Areas_GroupDashboard"]));
        builder.AddContent(20, AreaToggle("Areas_DashboardConfigureLabel", "Areas_DashboardConfigureDescription", CapTier.Configure,
            S.DashboardConfigureEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(dashboardConfigure: v))));

        builder.AddContent(21, Eyebrow(L["Areas_GroupProcess"]));
        builder.AddContent(22, AreaToggle("Areas_ProcessReadLabel", "Areas_ProcessReadDescription", CapTier.Read,
            S.ProcessReadEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(proceduresRead: v))));
        builder.AddContent(23, AreaToggle("Areas_ProcessConfigureLabel", "Areas_ProcessConfigureDescription", CapTier.Configure,
            S.ProcessConfigureEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(proceduresConfigure: v))));
        builder.AddContent(24, AreaToggle("Areas_ProcessOperateLabel", "Areas_ProcessOperateDescription", CapTier.Operate,
            S.ProcessOperateEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(proceduresOperate: v))));

        builder.AddContent(25, Eyebrow(L["Areas_GroupUi"]));
        builder.AddContent(26, AreaToggle("Areas_UiAutomateLabel", "Areas_UiAutomateDescription", CapTier.Operate,
            S.UiAutomateEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(uiAutomate: v))));

        builder.AddContent(27, Eyebrow(L["Areas_GroupBackups"]));
        builder.AddContent(28, AreaToggle("Areas_BackupManageLabel", "Areas_BackupManageDescription", CapTier.Configure,
            S.BackupManageEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(backupManage: v))));
        builder.AddContent(29, AreaToggle("Areas_BackupRestoreLabel", "Areas_BackupRestoreDescription", CapTier.Restore,
            S.BackupRestoreEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(backupRestore: v))));

        builder.AddContent(30, Eyebrow(L["Areas_GroupSettings"]));
        builder.AddContent(31, AreaToggle("Areas_SettingsManageLabel", "Areas_SettingsManageDescription", CapTier.Configure,
            S.SettingsManageEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(settingsManage: v))));

        builder.AddContent(32, Eyebrow(L["Areas_GroupReports"]));
        builder.AddContent(33, AreaToggle("Areas_ReportsDraftLabel", "Areas_ReportsDraftDescription", CapTier.Read,
            S.ReportsDraftEnabled, v => ApplyMcpSettingAsync(() => Mcp.UpdateAsync(reportsDraft: v))));

        builder.CloseElement();
    }

    /// <summary>
    /// base.Dispose runs first, removing the observed handlers before the pending flash is
    /// cancelled.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        // Cancelling stops a pending flash from clearing _copiedValue and redrawing after the
        // component is gone.
        _copyCts?.Cancel();
        _copyCts?.Dispose();
    }

    /// <summary>The tool clients a connection route is shown for.</summary>
    internal enum AiClient
    {
        Claude = 0,
        Codex = 1,
        GeminiCli = 2,
        Copilot = 3,
        Other = 4,
    }

    /// <summary>How far a capability reaches, from reading to restoring.</summary>
    private enum CapTier
    {
        Read = 0,
        Configure = 1,
        Operate = 2,
        Restore = 3,
    }
}
