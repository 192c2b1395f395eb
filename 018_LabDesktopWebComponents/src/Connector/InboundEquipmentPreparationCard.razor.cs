using System.Net;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Net;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The facts a station needs to find a data inlet ahead of its very first dial. Answers the
/// question a screen full of zeros puts to a field officer on the phone: "where does it connect?"
/// The whole panel sits open until the first connection is observed — the operator is expected to be
/// on the phone, not reading the page — then folds away on its own; the disclosure stays available
/// for the trainer who only comes back once the station is already talking.
/// </summary>
public class InboundEquipmentPreparationCard : ComponentBase
{
    [Inject]
    private IStringLocalizer<ConnectorStrings> L { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public InboundEquipmentPreparation Preparation { get; set; } = null!;

    /// <summary>
    /// The station's own view of this PC's addresses, taken from a station hello. When that exists
    /// there is no need to ask the OS (and the OS can list adapters the PC could not actually be
    /// reached on); when it does not — a register-only station says nothing about itself — the
    /// adapters are asked directly instead.
    /// </summary>
    [Parameter]
    public IReadOnlyList<IPAddress>? StationAddresses { get; set; }

    /// <summary>
    /// The address list, worked out once on initialisation so <see cref="AddressFor(IPAddress)"/>
    /// does not walk the adapters once per row per render.
    /// </summary>
    private IReadOnlyList<IPAddress> Addresses { get; set; } = Array.Empty<IPAddress>();

    /// <summary>
    /// Titles read <c>Prepare_OcppTitle</c> / <c>Prepare_LoRaWanTitle</c>: the surface being set up
    /// differs between the two server types, and so does the value an operator types into it.
    /// </summary>
    private bool IsOcpp => Preparation.Server is InboundEquipmentServer.Ocpp;

    private string Title => L[IsOcpp ? "Prepare_OcppTitle" : "Prepare_LoRaWanTitle"];
    private string AddressLabel => L[IsOcpp ? "Prepare_OcppAddress" : "Prepare_LoRaWanAddress"];
    private string IdentityLabel => L[IsOcpp ? "Prepare_OcppIdentity" : "Prepare_LoRaWanStationEui"];

    /// <summary>
    /// Worked out on initialisation only, so the rows follow the address list as it stood when the
    /// panel first rendered. The station's own view wins over the adapters whenever it is non-null,
    /// even when it is empty.
    /// </summary>
    protected override void OnInitialized() => Addresses = InboundEquipmentEndpoint.Reachable(
        StationAddresses ?? LanAddresses.GetAllLanAddresses());

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so Blazor's diff can match frames between
        // renders. Rows built in loops reuse the same numbers, which is expected. Never compute
        // them at runtime or renumber one branch without checking the others.
        builder.OpenElement(0, "section");
        // When connected, the concatenation adds null and leaves "cn-card cn-prepare " with a
        // trailing space. Otherwise it gives "cn-card cn-prepare is-prominent".
        builder.AddAttribute(1, "class", "cn-card cn-prepare " + (Preparation.HasConnected ? null : "is-prominent"));
        builder.AddAttribute(2, "aria-label", Title);

        builder.OpenElement(3, "details");
        builder.AddAttribute(4, "class", "ui-disclosure cn-prepare-fold");
        // Blazor drops a false boolean attribute and writes a bare "open" for true. The fold is
        // therefore open exactly until the first connection, and the user can still reopen it
        // afterwards.
        builder.AddAttribute(5, "open", !Preparation.HasConnected);

        builder.OpenElement(6, "summary");
        builder.AddContent(7, Title);
        builder.CloseElement();

        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "cn-prepare-what");
        builder.AddContent(11, L[IsOcpp ? "Prepare_OcppWhat" : "Prepare_LoRaWanWhat"].Value);
        builder.CloseElement();

        // An empty address list only adds this note. The facts table below can still appear if a
        // name or identity is known.
        if (Addresses.Count == 0)
        {
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "class", "cn-prepare-note");
            builder.AddContent(14, L["Prepare_NoAddress"].Value);
            builder.CloseElement();
        }

        // The table is emitted only when it would hold at least one row, so an empty tbody is
        // never rendered.
        if (Addresses.Count > 0 || Preparation.Identity != null || Preparation.StationName != null)
        {
            builder.OpenElement(15, "table");
            builder.AddAttribute(16, "class", "cn-equipment-facts cn-prepare-facts");
            builder.OpenElement(17, "tbody");

            // The row built on the PC's name comes before the numeric addresses. It shares the
            // address label, so it reads as one more way to reach the same inlet.
            if (Preparation.StationName is { } stationName)
            {
                var byName = AddressFor(stationName);
                builder.OpenElement(18, "tr");
                builder.AddAttribute(19, "class", "cn-prepare-by-name");
                builder.OpenElement(20, "th");
                builder.AddAttribute(21, "scope", "row");
                builder.AddContent(22, AddressLabel);
                builder.CloseElement();
                builder.OpenElement(24, "td");
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "mono cn-equipment-fact-value");
                builder.AddContent(27, byName);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(29, "td");
                builder.AddAttribute(30, "class", "cn-equipment-fact-copy");
                builder.OpenComponent<CopyValueButton>(31);
                builder.AddComponentParameter(32, "Value", byName);
                builder.AddComponentParameter(33, "Label", AddressLabel);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            // There is one row per reachable address, each with its own copy button. Every row is
            // built by the same rule as the name row.
            foreach (var address in Addresses)
            {
                var value = AddressFor(address);
                builder.OpenElement(34, "tr");
                builder.OpenElement(35, "th");
                builder.AddAttribute(36, "scope", "row");
                builder.AddContent(37, AddressLabel);
                builder.CloseElement();
                builder.OpenElement(39, "td");
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "mono cn-equipment-fact-value");
                builder.AddContent(42, value);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(44, "td");
                builder.AddAttribute(45, "class", "cn-equipment-fact-copy");
                builder.OpenComponent<CopyValueButton>(46);
                builder.AddComponentParameter(47, "Value", value);
                builder.AddComponentParameter(48, "Label", AddressLabel);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            // The identity row comes last and only when an identity is known. For OCPP the
            // identity is also woven into every address above.
            if (Preparation.Identity is { } identity)
            {
                builder.OpenElement(49, "tr");
                builder.OpenElement(50, "th");
                builder.AddAttribute(51, "scope", "row");
                builder.AddContent(52, IdentityLabel);
                builder.CloseElement();
                builder.OpenElement(54, "td");
                builder.OpenElement(55, "span");
                builder.AddAttribute(56, "class", "mono cn-equipment-fact-value");
                builder.AddContent(57, identity);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(59, "td");
                builder.AddAttribute(60, "class", "cn-equipment-fact-copy");
                builder.OpenComponent<CopyValueButton>(61);
                builder.AddComponentParameter(62, "Value", identity);
                builder.AddComponentParameter(63, "Label", IdentityLabel);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // The name hint appears only alongside the name row it explains.
        if (Preparation.StationName != null)
        {
            builder.OpenElement(64, "p");
            builder.AddAttribute(65, "class", "cn-prepare-note");
            builder.AddContent(66, L["Prepare_NameHint"].Value);
            builder.CloseElement();
        }

        // With a single address there is nothing to choose between, so the hint needs at least
        // two.
        if (Addresses.Count > 1)
        {
            builder.OpenElement(67, "p");
            builder.AddAttribute(68, "class", "cn-prepare-note");
            builder.AddContent(69, L["Prepare_AddressesHint"].Value);
            builder.CloseElement();
        }

        // OCPP always gets the identity note. LoRaWAN gets a note only when no station EUI is
        // known yet.
        if (IsOcpp)
        {
            builder.OpenElement(70, "p");
            builder.AddAttribute(71, "class", "cn-prepare-note");
            builder.AddContent(72, L["Prepare_OcppIdentityNote"].Value);
            builder.CloseElement();
        }
        else if (Preparation.Identity == null)
        {
            builder.OpenElement(73, "p");
            builder.AddAttribute(74, "class", "cn-prepare-note");
            builder.AddContent(75, L["Prepare_LoRaWanNoEui"].Value);
            builder.CloseElement();
        }

        // The security paragraph is always shown, whatever else is known.
        builder.OpenElement(76, "p");
        builder.AddAttribute(77, "class", "cn-prepare-security");
        builder.AddContent(78, L[IsOcpp ? "Prepare_OcppSecurity" : "Prepare_LoRaWanSecurity"].Value);
        builder.CloseElement();

        if (Preparation.StationFile is { } stationFile)
        {
            // The caution banner is placed before the file line, so the change is read before the
            // path.
            if (Preparation.StationFileChanged)
            {
                builder.OpenComponent<Banner>(79);
                builder.AddComponentParameter(80, "Severity", Banner.BannerSeverity.Caution);
                builder.AddComponentParameter(81, "Title", L["Prepare_StationFileChangedTitle"].Value);
                // The child content is written into its own builder. Its sequence number only
                // needs to be stable within that fragment.
                builder.AddAttribute(82, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(83, L[IsOcpp ? "Prepare_OcppStationFileChanged" : "Prepare_LoRaWanStationFileChanged"].Value)));
                builder.CloseComponent();
            }

            builder.OpenComponent<StationFileLine>(84);
            builder.AddComponentParameter(85, "Path", stationFile);
            builder.AddComponentParameter(86, "Label", L[IsOcpp ? "Prepare_OcppStationFile" : "Prepare_LoRaWanStationFile"].Value);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(87, "p");
            builder.AddAttribute(88, "class", "cn-prepare-note");
            builder.AddContent(89, L[IsOcpp ? "Prepare_OcppStationFileMissing" : "Prepare_LoRaWanStationFileMissing"].Value);
            builder.CloseElement();
        }

        // This closes details, then section, in the reverse order of opening.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// One equipment row's address. An OCPP station with a known identity is given the central-system
    /// address with that identity woven in; otherwise the plain server address is shown.
    /// </summary>
    private string AddressFor(IPAddress address) =>
        IsOcpp && Preparation.Identity is { } identity
            ? InboundEquipmentEndpoint.CentralSystemAddress(address, identity)
            : InboundEquipmentEndpoint.ServerAddress(Preparation.Server, address);

    /// <summary>
    /// The same address built on this PC's name rather than on one of its addresses, by the same rule
    /// as <see cref="AddressFor(IPAddress)"/>.
    /// </summary>
    private string AddressFor(string stationName) =>
        IsOcpp && Preparation.Identity is { } identity
            ? InboundEquipmentEndpoint.CentralSystemAddress(stationName, identity)
            : InboundEquipmentEndpoint.ServerAddress(Preparation.Server, stationName);
}
