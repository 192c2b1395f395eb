/*
 * Renders the database settings for one device as a Blazor component whose markup is built by hand
 * with RenderTreeBuilder. The output is a connection card, an optional sign-in card and an
 * optional fault alert, and the device's Show* flags decide which fields each card contains. Every
 * input reads its current value from Device on each render and sends edits back through Set. Set
 * asks the owning page whether editing is refused, applies the change to the DeviceNode in place,
 * then has the page commit the device. Two localizers supply text: L for connector strings of this
 * layer, LayerText for application-layer strings used by option names, the secret note and fault
 * text.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using LayerStrings = Lab.Desktop.Application.Resources.ConnectorStrings;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// Holds no state of its own: everything shown comes from Page and Device, so a re-render after a
/// committed edit reflects the new settings.
/// </summary>
public class DatabaseDeviceCards : ComponentBase
{
    /// <summary>
    /// Owning connector page; every edit is gated by it and committed through it, so it must be
    /// supplied before the first render.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = default!;
    /// <summary>
    /// Device node whose database settings are read for display and mutated in place by the edit
    /// callbacks.
    /// </summary>
    [Parameter, EditorRequired] public DeviceNode Device { get; set; } = default!;

    /// <summary>
    /// Application-layer strings, passed on to ConnectorOptionNames, SecretStayedBehindNote and
    /// DatabaseFaultText rather than indexed here.
    /// </summary>
    [Inject] private IStringLocalizer<LayerStrings> LayerText { get; set; } = default!;
    [Inject] private IStringLocalizer<ConnectorStrings> L { get; set; } = default!;

    /// <summary>
    /// Runs one edit. If ConfigureEditRefused returns true, the mutation is skipped and nothing is
    /// committed, so the device keeps its old value. The commit comes after the mutation so the
    /// page receives the updated device.
    /// </summary>
    private void Set(Action mutate)
    {
        if (Page.ConfigureEditRefused()) return;
        mutate();
        Page.CommitDeviceEdit(Device);
    }

    /// <summary>
    /// Sequence numbers are fixed literals per call site, including those inside conditional blocks
    /// and child fragments. Blazor's diff can then match the same element across renders when
    /// fields appear or disappear. A new field needs its own unused number rather than a
    /// renumbering of existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-card");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cn-card-title");
        builder.AddContent(4, (string)L["Database_CardTitle"]);
        builder.CloseElement();
        // Literal whitespace between sibling elements, as a Razor template would emit; it carries
        // no data.
        builder.AddMarkupContent(5, "\r\n    ");
        builder.OpenElement(6, "div");
        // Wrapper for all connection fields. It is closed at 208, after the server, file and ODBC
        // blocks, so those blocks share one flowing row.
        builder.AddAttribute(7, "class", "cn-wrap cn-connection-fields");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "ui-field-stack");
        builder.OpenComponent<LabelledField>(10);
        builder.AddComponentParameter(11, "Label", (string)L["Database_KindLabel"]);
        builder.AddComponentParameter(12, "LabelClass", "cn-field-label");
        // The child content is a lambda with its own builder; its sequence numbers continue the
        // outer numbering so every number in the method stays unique.
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenComponent<ComboBox<DatabaseKind, DatabaseKind>>(14);
            inner.AddComponentParameter(15, "Class", "w-200");
            inner.AddComponentParameter(16, "Items", (IReadOnlyList<DatabaseKind>)DeviceNode.DatabaseKinds);
            // The same enum value serves as item and value: DisplaySelector turns it into a
            // localized name and ValueSelector returns it unchanged.
            inner.AddComponentParameter(17, "DisplaySelector", new Func<DatabaseKind, string>(kind => ConnectorOptionNames.For(kind, LayerText)));
            inner.AddComponentParameter(18, "ValueSelector", new Func<DatabaseKind, DatabaseKind>(kind => kind));
            inner.AddComponentParameter(19, "Value", Device.DatabaseKind);
            // A kind change goes through ChangeDatabaseKind inside Set, not a plain setter.
            // Because the callback is created with this, the component re-renders afterwards and
            // the Show* flags are re-evaluated, so the visible fields follow the new kind.
            inner.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<DatabaseKind>(this, v => Set(() => Device.ChangeDatabaseKind(v))));
            inner.CloseComponent();
        }));
        builder.CloseComponent();
        // The ODBC note sits under the kind picker, inside the same field stack, only while the
        // ODBC field is shown.
        if (Device.ShowDatabaseOdbc)
        {
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "field-description");
            builder.AddContent(23, (string)L["Database_KindOdbcNote"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Server, port, optional instance and database name appear or disappear together on
        // ShowDatabaseServer.
        if (Device.ShowDatabaseServer)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "ui-field-stack");
            builder.AddAttribute(26, "style", "min-width:220px;flex:2 1 220px");
            builder.OpenComponent<LabelledField>(27);
            builder.AddComponentParameter(28, "Label", (string)L["Database_ServerLabel"]);
            builder.AddComponentParameter(29, "LabelClass", "cn-field-label");
            builder.AddAttribute(30, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenComponent<TextField>(31);
                // The stored value may be null; it is passed as an empty string so the field
                // always receives a string.
                inner.AddComponentParameter(32, "Value", Device.DatabaseServer ?? string.Empty);
                inner.AddComponentParameter(33, "Mono", true);
                // Passed as true on every text field here so the field commits on blur; each
                // commit then runs one Set.
                inner.AddComponentParameter(34, "CommitOnBlur", true);
                inner.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.DatabaseServer = v)));
                inner.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(36, "\r\n                ");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "field-description");
            // One description slot whose text depends on ShowDatabaseSqlServer, so SQL Server gets
            // its own server note.
            builder.AddContent(39, (string)(Device.ShowDatabaseSqlServer ? L["Database_ServerSqlServerNote"] : L["Database_ServerNote"]));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n            ");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "ui-field-stack");
            builder.OpenComponent<LabelledField>(43);
            builder.AddComponentParameter(44, "Label", (string)L["Scan_PortLabel"]);
            builder.AddComponentParameter(45, "LabelClass", "cn-field-label");
            builder.AddAttribute(46, "ChildContent", (RenderFragment)(inner =>
            {
                // Nullable int so an empty port is carried as null rather than a number.
                inner.OpenComponent<NumberField<int?>>(47);
                inner.AddComponentParameter(48, "Class", "w-90");
                inner.AddComponentParameter(49, "Value", Device.PortEntry);
                // Bounds 1 to 65535 match the TCP port range. The casts box double? values rather
                // than int, matching the type of these parameters.
                inner.AddComponentParameter(50, "Min", (double?)1);
                inner.AddComponentParameter(51, "Max", (double?)65535);
                // The hint is shown as a placeholder, so an empty entry shows the suggested port
                // without storing it in PortEntry.
                inner.AddComponentParameter(52, "Placeholder", Device.DatabasePortHint);
                inner.AddComponentParameter(53, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => Set(() => Device.PortEntry = v)));
                inner.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // The instance name only applies to SQL Server; for other server kinds the block is
            // omitted entirely.
            if (Device.ShowDatabaseSqlServer)
            {
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "ui-field-stack");
                builder.OpenComponent<LabelledField>(56);
                builder.AddComponentParameter(57, "Label", (string)L["Database_InstanceLabel"]);
                builder.AddComponentParameter(58, "LabelClass", "cn-field-label");
                builder.AddAttribute(59, "ChildContent", (RenderFragment)(inner =>
                {
                    inner.OpenComponent<TextField>(60);
                    inner.AddComponentParameter(61, "Class", "w-160");
                    inner.AddComponentParameter(62, "Value", Device.DatabaseInstance ?? string.Empty);
                    inner.AddComponentParameter(63, "Mono", true);
                    inner.AddComponentParameter(64, "CommitOnBlur", true);
                    inner.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.DatabaseInstance = v)));
                    inner.CloseComponent();
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(66, "\r\n                    ");
                builder.OpenElement(67, "span");
                builder.AddAttribute(68, "class", "field-description");
                builder.AddContent(69, (string)L["Database_InstanceNote"]);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "ui-field-stack");
            builder.OpenComponent<LabelledField>(72);
            builder.AddComponentParameter(73, "Label", (string)L["Database_NameLabel"]);
            builder.AddComponentParameter(74, "LabelClass", "cn-field-label");
            builder.AddAttribute(75, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenComponent<TextField>(76);
                inner.AddComponentParameter(77, "Class", "w-200");
                inner.AddComponentParameter(78, "Value", Device.DatabaseName ?? string.Empty);
                inner.AddComponentParameter(79, "Mono", true);
                inner.AddComponentParameter(80, "CommitOnBlur", true);
                inner.AddComponentParameter(81, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.DatabaseName = v)));
                inner.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // File-based kinds show a path field instead of the server block; both blocks are checked
        // independently, and the device's flags decide which appear.
        if (Device.ShowDatabaseFile)
        {
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "ui-field-stack");
            builder.AddAttribute(84, "style", "min-width:320px;flex:2 1 320px");
            builder.OpenComponent<LabelledField>(85);
            builder.AddComponentParameter(86, "Label", (string)L["Database_FileLabel"]);
            builder.AddComponentParameter(87, "LabelClass", "cn-field-label");
            builder.AddAttribute(88, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenComponent<TextField>(89);
                inner.AddComponentParameter(90, "Value", Device.DatabaseFile ?? string.Empty);
                inner.AddComponentParameter(91, "Mono", true);
                inner.AddComponentParameter(92, "CommitOnBlur", true);
                // A fixed example path shown only as a placeholder; it is never written to the
                // device.
                inner.AddComponentParameter(93, "Placeholder", "C:\\Data\\recipes.db");
                inner.AddComponentParameter(94, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.DatabaseFile = v)));
                inner.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(95, "\r\n                ");
            builder.OpenElement(96, "span");
            builder.AddAttribute(97, "class", "field-description");
            builder.AddContent(98, (string)L["Database_FileNote"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Connection-string field for ODBC, gated by the same flag as the note under the kind
        // picker.
        if (Device.ShowDatabaseOdbc)
        {
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "ui-field-stack");
            builder.AddAttribute(101, "style", "min-width:320px;flex:2 1 320px");
            builder.OpenComponent<LabelledField>(102);
            builder.AddComponentParameter(103, "Label", (string)L["Database_OdbcLabel"]);
            builder.AddComponentParameter(104, "LabelClass", "cn-field-label");
            builder.AddAttribute(105, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenComponent<TextField>(106);
                inner.AddComponentParameter(107, "Value", Device.DatabaseOdbc ?? string.Empty);
                inner.AddComponentParameter(108, "Mono", true);
                inner.AddComponentParameter(109, "CommitOnBlur", true);
                inner.AddComponentParameter(110, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.DatabaseOdbc = v)));
                inner.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(111, "\r\n                ");
            builder.OpenElement(112, "span");
            builder.AddAttribute(113, "class", "field-description");
            builder.AddContent(114, (string)L["Database_OdbcNote"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        // Closes the connection card, so the sign-in card below is its sibling rather than nested
        // inside it.
        builder.CloseElement();

        // The whole sign-in card, including its title, is omitted when ShowDatabaseSignIn is
        // false.
        if (Device.ShowDatabaseSignIn)
        {
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "cn-card");
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "cn-card-title");
            builder.AddContent(119, (string)L["Database_SignInCardTitle"]);
            builder.CloseElement();

            // The Windows sign-in switch is offered only for SQL Server. Its note text follows the
            // current switch value, so toggling it swaps the explanation after the re-render.
            if (Device.ShowDatabaseSqlServer)
            {
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "class", "ui-field-stack");
                builder.OpenComponent<Switch>(122);
                builder.AddComponentParameter(123, "Value", Device.DatabaseWindowsSignIn);
                builder.AddComponentParameter(124, "Label", (string)L["Database_WindowsSignInLabel"]);
                builder.AddComponentParameter(125, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Set(() => Device.DatabaseWindowsSignIn = v)));
                builder.CloseComponent();
                builder.AddMarkupContent(126, "\r\n                ");
                builder.OpenElement(127, "span");
                builder.AddAttribute(128, "class", "field-description");
                builder.AddContent(129, (string)(Device.DatabaseWindowsSignIn ? L["Database_WindowsSignInOnNote"] : L["Database_WindowsSignInOffNote"]));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "cn-wrap cn-connection-fields");
            // Username and password appear only when ShowDatabaseCredentials is true; the
            // encryption picker below is controlled separately.
            if (Device.ShowDatabaseCredentials)
            {
                builder.OpenElement(132, "div");
                builder.AddAttribute(133, "class", "ui-field-stack");
                builder.OpenComponent<LabelledField>(134);
                builder.AddComponentParameter(135, "Label", (string)L["DevicePanel_UsernameLabel"]);
                builder.AddComponentParameter(136, "LabelClass", "cn-field-label");
                builder.AddAttribute(137, "ChildContent", (RenderFragment)(inner =>
                {
                    inner.OpenComponent<TextField>(138);
                    inner.AddComponentParameter(139, "Class", "w-180");
                    inner.AddComponentParameter(140, "Value", Device.Username ?? string.Empty);
                    inner.AddComponentParameter(141, "CommitOnBlur", true);
                    inner.AddComponentParameter(142, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.Username = v)));
                    inner.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(143, "\r\n                ");

                builder.OpenElement(144, "div");
                // Concatenating null yields "ui-field-stack " with a trailing space. When
                // PasswordStayedBehind is true, the result is "ui-field-stack cn-secret-field".
                builder.AddAttribute(145, "class", "ui-field-stack " + (Device.PasswordStayedBehind ? "cn-secret-field" : null));
                builder.OpenComponent<LabelledField>(146);
                builder.AddComponentParameter(147, "Label", (string)L["DevicePanel_PasswordLabel"]);
                builder.AddComponentParameter(148, "LabelClass", "cn-field-label");
                builder.AddAttribute(149, "ChildContent", (RenderFragment)(inner =>
                {
                    inner.OpenComponent<PasswordField>(150);
                    inner.AddComponentParameter(151, "Class", "w-180");
                    inner.AddComponentParameter(152, "Value", Device.Password ?? string.Empty);
                    // The password is edited like the other fields, through Set, so a refused edit
                    // leaves Device.Password unchanged.
                    inner.AddComponentParameter(153, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.Password = v)));
                    inner.CloseComponent();
                }));
                builder.CloseComponent();
                // The extra note under the password appears only together with the cn-secret-field
                // class added above.
                if (Device.PasswordStayedBehind)
                {
                    builder.OpenElement(154, "span");
                    builder.AddAttribute(155, "class", "cn-secret-note");
                    builder.AddContent(156, DeviceNode.SecretStayedBehindNote(LayerText));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Encryption choice for SQL Server connections only, drawn from the static
            // DeviceNode.DatabaseEncryptions list.
            if (Device.ShowDatabaseSqlServer)
            {
                builder.OpenElement(157, "div");
                builder.AddAttribute(158, "class", "ui-field-stack");
                builder.OpenComponent<LabelledField>(159);
                builder.AddComponentParameter(160, "Label", (string)L["Database_EncryptionLabel"]);
                builder.AddComponentParameter(161, "LabelClass", "cn-field-label");
                builder.AddAttribute(162, "ChildContent", (RenderFragment)(inner =>
                {
                    inner.OpenComponent<ComboBox<DatabaseEncryption, DatabaseEncryption>>(163);
                    inner.AddComponentParameter(164, "Class", "w-280");
                    inner.AddComponentParameter(165, "Items", (IReadOnlyList<DatabaseEncryption>)DeviceNode.DatabaseEncryptions);
                    inner.AddComponentParameter(166, "DisplaySelector", new Func<DatabaseEncryption, string>(encryption => ConnectorOptionNames.For(encryption, LayerText)));
                    inner.AddComponentParameter(167, "ValueSelector", new Func<DatabaseEncryption, DatabaseEncryption>(encryption => encryption));
                    inner.AddComponentParameter(168, "Value", Device.DatabaseEncryption);
                    inner.AddComponentParameter(169, "ValueChanged", EventCallback.Factory.Create<DatabaseEncryption>(this, v => Set(() => Device.DatabaseEncryption = v)));
                    inner.CloseComponent();
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(170, "\r\n                    ");
                builder.OpenElement(171, "span");
                // Only the Off value adds the warning class; the other values leave a trailing
                // space in the class string.
                builder.AddAttribute(172, "class", "cn-transport-note " + (Device.DatabaseEncryption == DatabaseEncryption.Off ? "warning" : null));
                // TrustServerCertificate and Off each get a specific note. Any other value,
                // including members added to the enum later, falls through to the verified note.
                var note = Device.DatabaseEncryption switch
                {
                    DatabaseEncryption.TrustServerCertificate => L["Database_EncryptionTrustNote"],
                    DatabaseEncryption.Off => L["Database_EncryptionOffNote"],
                    _ => L["Database_EncryptionVerifiedNote"],
                };
                builder.AddContent(173, (string)note);
                builder.CloseElement();
                builder.CloseElement();
            }
            // Closes the sign-in fields row; the status lines below sit under it, inside the card.
            builder.CloseElement();

            // A missing-user status takes precedence over the generic user note, so at most one of
            // them shows. If the user is not missing and credentials are hidden, neither appears.
            // role=status lets assistive technology announce the message.
            if (Device.DatabaseUserMissing)
            {
                builder.OpenElement(174, "span");
                builder.AddAttribute(175, "class", "field-description");
                builder.AddAttribute(176, "role", "status");
                builder.AddContent(177, (string)L["Database_UserMissing"]);
                builder.CloseElement();
            }
            else if (Device.ShowDatabaseCredentials)
            {
                builder.OpenElement(178, "span");
                builder.AddAttribute(179, "class", "field-description");
                builder.AddContent(180, (string)L["Database_UserNote"]);
                builder.CloseElement();
            }
            // Closes the sign-in card opened at 213.
            builder.CloseElement();
        }

        // Any fault other than None produces an alert, rendered outside both cards so it shows
        // even when the sign-in card is hidden. Its text comes from DatabaseFaultText, and
        // role=alert marks it for immediate announcement.
        if (Device.DatabaseFault != DatabaseDeviceFault.None)
        {
            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "ui-note-caution");
            builder.AddAttribute(183, "role", "alert");
            builder.AddContent(184, Device.DatabaseFaultText(LayerText));
            builder.CloseElement();
        }
    }
}
