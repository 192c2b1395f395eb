using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>One redistributable a device driver reads its equipment through and that Fentatia Lab does not include. The instructions shown for the driver come from the one instance of this record. A driver that needs no redistributable has none.</summary>
/// <param name="Kind">The driver the redistributable belongs to, from <see cref="DriverKind"/>.</param>
/// <param name="Name">What the redistributable is called in the instructions: "the 32-bit Microsoft Visual C++ 2005 runtime", "NI-DAQmx".</param>
/// <param name="What">What the driver loads it for: one sentence the instructions begin with.</param>
/// <param name="DownloadUrl">The address the redistributable is downloaded from, over HTTPS.</param>
/// <param name="DownloadPage">The title of the page at <paramref name="DownloadUrl"/>.</param>
/// <param name="File">Which file to download and choose: empty when there is no choice.</param>
/// <param name="Install">How the installer is run: empty when there is nothing to say.</param>
/// <param name="Pitfall">The mistake the installation commonly fails with: empty when there is none.</param>
/// <param name="After">What is true once the redistributable is installed: empty when there is nothing more.</param>
public sealed record DriverPrerequisite(
    DriverKind Kind,
    string Name,
    string What,
    string DownloadUrl,
    string DownloadPage,
    string File,
    string Install,
    string Pitfall,
    string After)
{
    /// <summary>The Fluke NetDAQ driver reads its instruments through Fluke's 32-bit library NTOOL32.dll, which needs the 32-bit Microsoft Visual C++ 2005 runtime (MFC and the C runtime).</summary>
    public static DriverPrerequisite FlukeNetDaqRuntime { get; } = new(
        DriverKind.FlukeNetDaq,
        Name: "the 32-bit Microsoft Visual C++ 2005 runtime",
        What: "Fluke's library NTOOL32.dll, through which this driver reads its instruments, needs the 32-bit Microsoft Visual C++ 2005 runtime (MFC and the C runtime), and Fentatia Lab cannot include it.",
        DownloadUrl: "https://www.microsoft.com/download/details.aspx?id=26347",
        DownloadPage: "Microsoft Visual C++ 2005 Service Pack 1 Redistributable Package MFC Security Update",
        File: "Choose vcredist_x86.exe (2.6 MB), even on 64-bit Windows: vcredist_x64.exe does not work.",
        Install: "Run it as administrator. Windows may ask to restart the computer.",
        Pitfall: "If the list of installed programs already shows \"Microsoft Visual C++ 2005 Redistributable\", install it anyway: the one there may lack the MFC part.",
        After: "Within 30 seconds of the installation the devices of this driver connect with the configuration they have, without restarting Fentatia Lab.");

    /// <summary>The NI-DAQmx driver reads National Instruments devices through NI-DAQmx, in the newest version whose readme lists the device, on 64-bit Windows only.</summary>
    public static DriverPrerequisite NiDaqmxRuntime { get; } = new(
        DriverKind.NiDaqmx,
        Name: "NI-DAQmx",
        What: "This driver reads National Instruments devices through NI-DAQmx, National Instruments' own driver, and Fentatia Lab does not include it.",
        DownloadUrl: "https://www.ni.com/en/support/downloads/drivers/download.ni-daq-mx.html",
        DownloadPage: "NI-DAQ™mx Download",
        File: "Sign in with an NI account when the page asks. In its Version list, take the newest version whose readme (View Readme) lists this computer's Windows and, under Device Support, the device: NI-DAQmx runs only on 64-bit Windows.",
        Install: "Run the installer as administrator: it installs NI-DAQmx through NI Package Manager. Restart the computer if the installer asks.",
        Pitfall: "The newest NI-DAQmx no longer supports some older devices: if its readme does not list the device, choose an earlier version in the Version list, one whose readme lists it.",
        After: "Within 30 seconds of the installation the devices of this driver connect with the configuration they have, without restarting Fentatia Lab. NI MAX (NI Measurement & Automation Explorer) shows each device with the name a device of this driver takes as its NI-DAQmx device.");

    /// <summary>The Database driver reaches a device of type Other (ODBC) through the 64-bit ODBC driver and the data source the device names. A device whose type is SQL Server, PostgreSQL, MySQL/MariaDB or SQLite needs nothing installed.</summary>
    public static DriverPrerequisite OdbcDriver64 { get; } = new(
        DriverKind.Database,
        Name: "a 64-bit ODBC driver for the data source or driver the device names",
        What: "A device of type Other (ODBC) reaches its database through the ODBC driver installed for it on this computer, and Fentatia Lab, a 64-bit program, sees only the 64-bit ODBC drivers and the data sources made with them. The driver comes from the maker of the database, and Fentatia Lab cannot include it.",
        DownloadUrl: "https://support.microsoft.com/office/download-and-install-microsoft-365-access-runtime-185c5a32-8ba9-491e-ac76-91cbe3ea09c9",
        DownloadPage: "Download and install Microsoft 365 Access Runtime",
        File: "Take the 64-bit version (for Access, the 64 Bit Download button of your language), never the 32-bit one, which this station does not see.",
        Install: "Run it as administrator. Then, if the device names a data source, create it in ODBC Data Sources (64-bit) with the same name and the same database.",
        Pitfall: "For Access on a computer that has Office: Microsoft's page says the Access Runtime installed matches the Office already installed and is not compatible with an Office installed with Windows Installer, and Microsoft's page on choosing between the 64-bit and 32-bit version of Office says one version is uninstalled before the other is installed.",
        After: "At its next connection attempt the device connects with the configuration it has, without restarting Fentatia Lab.")
    {
        Source = "Get it from the maker of the database. For Microsoft Access, the Access Database Engine comes with the Microsoft 365 Access Runtime, downloaded from",
        PerDevice = true,
        NeededBy = "Only the devices of type Other (ODBC), each for the data source or the driver it names; SQL Server, PostgreSQL, MySQL/MariaDB and SQLite need nothing installed."
    };

    /// <summary>The SCPI driver reaches its devices on the VISA transport through a 64-bit VISA library, NI-VISA or the Keysight IO Libraries Suite, both of which supply visa64.dll. A device on TCP or on a serial line needs none of them.</summary>
    public static DriverPrerequisite ScpiVisa { get; } = new(
        DriverKind.Scpi,
        Name: "a 64-bit VISA library (NI-VISA or the Keysight IO Libraries Suite)",
        What: "The devices of this driver on the VISA transport reach their USB, GPIB and network instruments through a 64-bit VISA library (visa64.dll), from NI or from Keysight, and Fentatia Lab does not include one.",
        DownloadUrl: "https://www.ni.com/en/support/downloads/drivers/download.ni-visa.html",
        DownloadPage: "NI-VISA Download",
        File: "Either one works, and a computer with LabVIEW already has NI-VISA. NI's page asks to sign in with an NI account before the download; Keysight's links the installer directly. Take the latest Windows installer: on 64-bit Windows both install the 64-bit VISA, the only one Fentatia Lab sees.",
        Install: "Run the installer as administrator, from a folder on drive C: (Keysight's does not install from another drive), and restart the computer when it asks.",
        Pitfall: "A VISA that installed only its 32-bit library (visa32.dll), such as one made for 32-bit Windows, is not seen: Fentatia Lab reads only the 64-bit visa64.dll.",
        After: "Within 30 seconds of the installation the devices of this driver on VISA connect with the configuration they have, without restarting Fentatia Lab. An instrument with a network port can also be reached over TCP, without VISA.")
    {
        Source = "Download NI-VISA from",
        OtherSource = "or the Keysight IO Libraries Suite from",
        OtherDownloadUrl = "https://www.keysight.com/us/en/lib/software-detail/computer-software/io-libraries-suite-downloads-2175637.html",
        OtherDownloadPage = "IO Libraries Suite Downloads",
        NeededBy = "Only the devices whose transport is Visa need it; a Tcp device and a device on a serial line connect without it."
    };

    /// <summary>The OPC DA driver lists the OPC DA servers of a computer through the OPC server enumerator (OpcEnum) and talks to them through the OPC DA proxy and stub libraries, which the OPC Core Components install.</summary>
    public static DriverPrerequisite OpcDaCoreComponents { get; } = new(
        DriverKind.OpcDa,
        Name: "the OPC Core Components (the OPC server enumerator OpcEnum and the OPC DA proxy and stub libraries)",
        What: "This driver lists the OPC DA servers of a computer through the OPC server enumerator (OpcEnum) and talks to them through the OPC DA proxy and stub libraries, which the OPC Core Components install, and Fentatia Lab does not include them. The installer of the OPC DA server usually installs them: run it again first.",
        DownloadUrl: "https://opcfoundation.org/developer-tools/samples-and-tools-classic/core-components/",
        DownloadPage: "Core Components",
        File: "From the OPC Core Components Redistributables, take opc-core-components-redistributable-<version>-x86-x64.msi on 64-bit Windows (it carries the 32-bit components too), and the one ending in -x86.msi only on 32-bit Windows.",
        Install: "Run it as administrator, and restart the computer if the installer asks.",
        Pitfall: "Only a registered user may download from that page: when it says you do not have permission to download the file, log in, or create an account with Create Account on the same page.",
        After: "Within 30 seconds of the installation the scan lists the OPC DA servers and the devices of this driver connect with the configuration they have, without restarting Fentatia Lab.")
    {
        Source = "Otherwise, download the OPC Core Components Redistributables from"
    };

    /// <summary>Every redistributable a device driver reads its equipment through.</summary>
    public static IReadOnlyList<DriverPrerequisite> All { get; } = [FlukeNetDaqRuntime, NiDaqmxRuntime, OdbcDriver64, ScpiVisa, OpcDaCoreComponents];

    /// <summary>The entry of one driver, or null when the driver needs none.</summary>
    public static DriverPrerequisite? For(DriverKind kind)
    {
        // Only entries listed in All are found, so a new entry must also be added there. All is
        // declared below the five entries on purpose: static property initializers run in textual
        // order, and if All came first it would capture them while they were still null.
        foreach (var prerequisite in All)
        {
            // The first entry with a matching Kind wins. Each DriverKind appears at most once in
            // All today, so the order of All only matters if two entries ever share a kind; then
            // the earlier one hides the later.
            if (prerequisite.Kind == kind) return prerequisite;
        }
        // Null is the normal answer for a driver that reads its equipment without a
        // redistributable. It does not mean the kind is unknown: every DriverKind without an entry
        // lands here.
        return null;
    }

    /// <summary>Whether each device of the driver needs its own setup of the redistributable: true for the ODBC driver, one data source or driver per device.</summary>
    public bool PerDevice { get; init; }

    /// <summary>The words the download address follows in the instructions: null takes "Download it from".</summary>
    public string? Source { get; init; }

    /// <summary>Another address the same redistributable is served from, with <see cref="OtherDownloadPage"/>: null when the redistributable has only the one.</summary>
    public string? OtherDownloadUrl { get; init; }

    /// <summary>The title of the page at <see cref="OtherDownloadUrl"/>.</summary>
    public string? OtherDownloadPage { get; init; }

    /// <summary>The words <see cref="OtherDownloadUrl"/> follows in the instructions: null takes "or from".</summary>
    public string? OtherSource { get; init; }

    /// <summary>Which of the driver's devices need the redistributable, when fewer than all of them do (the ODBC driver needs none for SQLite): null when all do.</summary>
    public string? NeededBy { get; init; }

    /// <summary>How to get the redistributable: where it is downloaded from, which file to take, how the installer is run, the common mistake, and what is true once it is installed. A part that is empty is left out.</summary>
    public string Steps
    {
        // The text is built on every read and not cached. It stays stable because every input
        // comes from init-only properties or the record's positional values.
        get
        {
            // Only null takes the default. The Source texts of the entries end right where the
            // address should go ("downloaded from", "Download NI-VISA from"), because the address
            // is written after a single space. Any new Source should end the same way.
            var source = Source ?? "Download it from";
            // Parts are joined with one space, and a part that is empty or only whitespace is
            // dropped. This is how File, Install, Pitfall and After may be left empty without
            // leaving double spaces. The first part is never empty, because it always holds the
            // address and the page title. It is closed with a period after OtherDownload, so the
            // second address sits inside the same sentence. The other parts carry their own final
            // punctuation. For ScpiVisa the text reads: Download NI-VISA from <NI address>
            // ("NI-VISA Download"), or the Keysight IO Libraries Suite from <Keysight address>
            // ("IO Libraries Suite Downloads"). It then continues with the File, Install, Pitfall
            // and After sentences in that order. For NiDaqmxRuntime, whose Source is null, it
            // begins: Download it from <address> ("NI-DAQ™mx Download"). NeededBy and PerDevice
            // are not part of these steps; a caller has to show them separately if it shows them
            // at all.
            return string.Join(' ', new[]
            {
                $"{source} {DownloadUrl} (\"{DownloadPage}\"){OtherDownload}.",
                File,
                Install,
                Pitfall,
                After
            }.Where(part => !string.IsNullOrWhiteSpace(part)));
        }
    }

    /// <summary><see cref="OtherDownloadUrl"/> and where it is, the way the instructions name it, or nothing when the redistributable has only the one address.</summary>
    private string OtherDownload => OtherDownloadUrl is { } otherUrl
        ? $", {OtherSource ?? "or from"} {otherUrl} (\"{OtherDownloadPage}\")"
        : string.Empty;

    /// <summary>The reason the driver needs the redistributable, then how to get it.</summary>
    public string Instructions => $"{What} {Steps}";
}
