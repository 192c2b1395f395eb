/*
 * Holds the File driver's part of the MCP connector tools. It records a driver in the station's
 * inventory, and it builds the File driver's capability contract that an assistant reads before it
 * configures devices. It also applies the file* fields of device_upsert and tag_upsert calls. The
 * two apply methods parse and check every given field against the stored device or tag first. Each
 * returns an error object for the caller, or null once the fields have been written onto the
 * target. The contract's texts describe the same rules those checks enforce, and its type lists
 * are computed from FileTagAddress, so they cannot drift from the tag check.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Application.Mcp;

public sealed partial class ConnectorConfigTools
{
    /// <summary>
    /// Adds a driver to the station's inventory, as the panel's driver toggle does,
    /// unless the station already has it. A failure is logged, never thrown.
    /// </summary>
    private async Task AddDriverOfCreationAsync(DriverKind kind, CancellationToken cancellationToken)
    {
        // The try wraps scope creation, the load and the save, so an exception from any of them,
        // including a cancelled token, ends as a logged warning and never reaches the caller.
        try
        {
            // A fresh scope: the station driver record is saved on its own.
            await using AsyncServiceScope scope = _scopeFactory.CreateAsyncScope();
            // GetService, not GetRequiredService: with no repository registered in the scope, the
            // method has nothing to record into and leaves quietly.
            IStationDriverRepository? repository = scope.ServiceProvider.GetService<IStationDriverRepository>();
            if (repository is null)
            {
                // Nothing is logged on this path, unlike the catch below, so a missing repository
                // leaves no trace in the log.
                return;
            }

            // The station's current driver set is read first, so the method can tell a new driver
            // from one that is already recorded before it saves anything.
            IReadOnlyCollection<DriverKind> current = await StationDriver.LoadAddedAsync(repository, cancellationToken)
                .ConfigureAwait(false);
            // A driver that is already present is a no-op: no second record is added and the
            // "added" message is not written again, so repeated calls for the same kind stay
            // quiet.
            if (current.Contains(kind))
            {
                return;
            }

            // The information message below runs only after AddAsync returned, so the log never
            // reports a driver added whose save threw; a throw goes to the catch instead.
            await StationDriver.AddAsync(kind, repository, cancellationToken).ConfigureAwait(false);
            AppLog.For(LogSource.App)
                .Information("MCP: driver {Driver} added to the station", Driver.For(kind).DisplayName);
        }
        catch (Exception exception)
        {
            // Best effort: the failure is only logged.
            AppLog.For(LogSource.App)
                .Warning(exception, "MCP: driver {Driver} could not be recorded as added to the station",
                    Driver.For(kind).DisplayName);
        }
    }

    /// <summary>
    /// The File driver's contract for an assistant planning device setup: the device fields,
    /// the file name rules, the modes, the formats, the tag sources, writing and discovery,
    /// with worked examples.
    /// </summary>
    private static object FileCapabilities() => new
    {
        capabilities = "Values another program writes to a file in a folder (a test machine's CSV, a data logger's log, a result in JSON or XML), " +
                       "read without blocking that program, and lines or whole files written for another program to read where the device allows writing.",
        howToConfigure = "To read, a device needs only fileFolder, fileName and fileFormat: the encoding, the column separator " +
                         "and the decimal separator are read off the file while they are left Automatic, and device_discover offers one tag per column or field, " +
                         "every one read only. Everything about writing (fileWrites, fileHeaderText, fileLineEnd, a tag's fileWriteMode and fileLineTemplate) " +
                         "applies only once fileWrites is true.",
        deviceProperties = new[]
        {
            "fileFolder", "fileName", "fileMode", "fileFormat", "fileEncoding", "fileSeparator",
            "fileDecimal", "fileHeaderRow", "fileWrites", "fileHeaderText", "fileLineEnd", "pollingIntervalMs",
        },
        deviceValidation = new
        {
            fileFolder = "A drive and a folder (C:\\Test) or a network share and a folder under it (\\\\server\\tests), reached with the Windows access of the account the station runs under; no user name or password is stored. A relative path, a share without a folder and a device path (\\\\?\\) are refused.",
            availability = "The device is online while the folder is reachable. A device without a folder or without a file name is saved, not connected, and waits for them (connector_browse awaitingAddress=true).",
            files = "The driver reads, writes and moves only inside the folder and its subfolders, and never deletes a file. A file name is a name inside the folder: a full path, a part '..', a ':' or another character no file name holds, and a name Windows keeps (CON, NUL, COM1) are refused, by device_upsert and the panel for the configured name and by the write for a name written into the file name tag.",
        },
        fileNameRules = new
        {
            single = "A name inside the folder, subfolders allowed (results\\last.csv). Parts between braces are the station's local date and time "
                     + "in a .NET custom format: Log_{yyyy-MM-dd}.csv is Log_2026-10-03.csv today and the next file at midnight; {{ and }} are braces of the name. "
                     + "A single letter between braces is that custom specifier ({d} is the day).",
            inbox = "A pattern of files directly in the folder: * any characters, ? one character, date parts allowed (Test_*.csv, *.json). No subfolder.",
            nameTag = "A tag with fileSource=Name reads the name in use. On a device with fileWrites=true and accessType ReadAndWrite, "
                      + "writing it points the device at another file of the same folder from then on (a file per run: the Logic writes the serial number + '.csv' when a run starts). "
                      + "After the device reconnects or the station restarts, the configured fileName holds again.",
        },
        fileModes = new object[]
        {
            new
            {
                // The mode, format, source and writeMode texts in this contract are the values a
                // caller is told to pass as fileMode, fileFormat, fileSource and fileWriteMode;
                // isDefault marks the value a device or tag takes when the field is omitted.
                mode = "SingleFile",
                isDefault = true,
                description = "One file, looked at every polling interval (its size and its time) and opened only when one changed. "
                              + "A file that grows is read from where the last read stopped; one that got shorter, was rewritten or created again is read again from its start. "
                              + "A last line without its line end waits until the file has stayed unchanged for 2 s.",
            },
            new
            {
                mode = "Inbox",
                isDefault = false,
                description = "An inbox: each new file matching fileName is read once, in arrival order (creation time, then write time, then name), once it "
                              + "has stayed unchanged for 1 s and no program holds it to write; every tag reads that file, it becomes one reading dated by the file's time, "
                              + "and once every tag read it the file is moved to the subfolder 'Processed' (numbered 'name (2).csv' when the name is taken there). "
                              + "Its values stay the tags' reading until the next file. Two files arriving together are read in two passes; none is skipped. "
                              + "An inbox is never written.",
            },
        },
        fileFormats = new object[]
        {
            new
            {
                // Delimited is the default format, so a device created without fileFormat is read
                // as columns with a header row; the address text here is what FileTagAddress.Check
                // later judges a Value tag's address against.
                format = "Delimited",
                isDefault = true,
                description = "CSV and text in columns.",
                address = "address = the column, by its name in the header row (case and surrounding spaces ignored) or by its number counted from 1 (a text of digits only is a number). fileRow = Last (the default: the last data row), Number (fileRowNumber, the data row counted from 1 after the header) or Matching (the last row whose fileKeyColumn, by name or number, holds fileMatchText, case ignored).",
                layout = "fileHeaderRow: the line holding the column names, 1 by default, 0 for none (columns are then named by number), up to 1000; lines before it are skipped. fileSeparator: Automatic, Semicolon, Comma or Tab. A field in double quotes may hold the separator; a field holding a line break is not read.",
            },
            new
            {
                format = "Text",
                isDefault = false,
                description = "Free text in lines.",
                address = "address unused. fileRow = Last (the last line that is not blank), Number (fileRowNumber, the line counted from 1) or Matching (the last line containing fileMatchText). Inside the line, the generic serial and TCP driver's grammar: valueExtraction WholeMessage (the default: the whole line), FixedPosition (valueStart, valueLength, counted from 1), Separator (valueSeparator, typed as text with \\t for a tab; valueField counted from 1) or RegularExpression (valuePattern, exactly one capture group).",
                layout = "none beyond the encoding and the decimal separator.",
            },
            new
            {
                format = "Json",
                isDefault = false,
                description = "A JSON document, read whole when it changed (at most 4 MiB).",
                address = "address = a path of members and array positions counted from 0: result.force, items[0].value, ['flow.rate'] for a member whose name holds a dot. A number, true or false is taken as it is; a string is read as the tag's type; an object or a list reads only as a String (its JSON).",
                layout = "none: JSON numbers carry the point; fileDecimal applies to numbers written inside strings.",
            },
            new
            {
                format = "Xml",
                isDefault = false,
                description = "An XML document, read whole when it changed (at most 4 MiB). No DTD is read.",
                address = "address = a path of elements from the root, each with its position among siblings of its name counted from 1 when not the first, and an attribute at the end: Result/Force, Result/Items/Item[2]/Value, Result/@unit. Names match the local name, namespace prefixes ignored.",
                layout = "none beyond the encoding and the decimal separator.",
            },
        },
        tagSources = new object[]
        {
            new
            {
                // The type lists are not written out by hand but taken from
                // FileTagAddress.TypesFor, the same table ApplyFileTagFields checks a tag's
                // opcUaType against, so the contract lists exactly the types the check accepts for
                // each source.
                source = "Value",
                isDefault = true,
                opcUaTypes = TypeNames(FileTagSource.Value),
                description = "A value inside the file, as the device's format addresses it.",
            },
            new
            {
                source = "WholeFile",
                isDefault = false,
                opcUaTypes = TypeNames(FileTagSource.WholeFile),
                description = "The whole content, the line ends at its end dropped: a file that holds only a lot code or a status. At most 4 MiB.",
            },
            new
            {
                source = "Exists",
                isDefault = false,
                opcUaTypes = TypeNames(FileTagSource.Exists),
                description = "Whether the file in use exists now.",
            },
            new
            {
                source = "Size",
                isDefault = false,
                opcUaTypes = TypeNames(FileTagSource.Size),
                description = "The file's size in bytes.",
            },
            new
            {
                source = "Modified",
                isDefault = false,
                opcUaTypes = TypeNames(FileTagSource.Modified),
                description = "When the file was last written, UTC: watching it change is how the Logic knows new data arrived.",
            },
            new
            {
                source = "Name",
                isDefault = false,
                opcUaTypes = TypeNames(FileTagSource.Name),
                description = "The name of the file in use, relative to the folder; written, it names another file (see fileName.nameTag).",
            },
            new
            {
                source = "Lines",
                isDefault = false,
                opcUaTypes = TypeNames(FileTagSource.Lines),
                description = "How many complete lines the file has, its header included.",
            },
        },
        formatValidation = new
        {
            fileEncoding = "Automatic (the default: the byte order mark, else UTF-8 when the bytes are valid UTF-8, else Windows-1252), Utf8 or Windows1252. A byte order mark always wins. A file a write creates is UTF-8 without a byte order mark unless Windows1252 is chosen.",
            fileDecimal = "Automatic (the default: the comma when more numbers in the file carry a comma than a point between digits, else the point), Point or Comma. It applies to the values read and to the numbers a write puts in a line.",
            fileStatus = "device_upsert answers, for a running device, the file it reads now and what was read off it (file.fileStatus).",
        },
        readBehaviour = "A value that is not there (a column the header lacks, a row the file has not reached, a member or an element the document lacks) or that does not fit the tag's type is that tag's read failure with the reason; the device keeps reading. "
            + "A file that does not exist yet, or that another program holds without sharing, gives no reading: the tag keeps its last reading, "
            + "and one older than its polling interval plus 10 s counts as a failed read. The reading is dated by the file's last change.",
        writeBehaviour = new
        {
            scope = "Only on a single-file device with fileWrites=true, and only for a tag with accessType ReadAndWrite or WriteOnly reading Value or WholeFile (or Name, see fileName.nameTag). "
                    + "Every tag is created read only; a fact (Exists, Size, Modified, Lines) is never written. Writes go through the device's write queue and answer delivered, or refused with the cause (no permission, disk full, file in use).",
            strategies = new object[]
            {
                new
                {
                    // AppendLine is the only write mode whose queued writes are not superseded;
                    // ReplaceFile below behaves as a setpoint, where only the newest waiting value
                    // matters.
                    writeMode = "AppendLine",
                    isDefault = true,
                    description = "Adds one line at the end, written whole and flushed to disk before the write counts as delivered. "
                                  + "Without fileLineTemplate the value written is the whole line; with one, {value} (or {value:0.00}, a .NET number format) is the value and "
                                  + "{datetime} (or {datetime:FORMAT}) the moment of the write on the station's clock, yyyy-MM-dd HH:mm:ss by default. "
                                  + "A new file gets fileHeaderText first. A Boolean tag's template may leave {value} out: written true, it appends the line. "
                                  + "Every appended line counts: a write still waiting in the queue is never superseded by a newer one to the same tag, as commands are not.",
                },
                new
                {
                    writeMode = "ReplaceFile",
                    isDefault = false,
                    description = "Replaces the whole file with the value, through a temporary file beside it and a swap, so another program never reads it half written. A newer value still waiting supersedes an older one, as for any setpoint.",
                },
            },
            lineEnd = "Automatic (the default: the one the file uses, CR LF in a new file), CrLf or Lf.",
        },
        discoveryAspect = "device_discover driver=File reads one file and offers it as one candidate: CSV one tag per column (by header name, or by number), typed Double when every value is a number, Boolean when every one is true or false, String otherwise "
            + "(a code with a leading zero stays a String); free text the last line; JSON and XML one tag per value by its path (at most 500); plus the facts of the file. Every tag is read only. "
            + "The scope is either fileDevice (a configured File device, read as it is stored) or fileFolder, fileName, fileMode and fileFormat typed for the scan, with every text setting Automatic and, for CSV, the header row read off the file "
            + "(the first line is a header when none of its fields is a number and the next line has one). An inbox is scanned through its newest file, which is not moved. "
            + "A candidate of a configured device is alreadyAdded: add the tags it lacks with tag_upsert.",
        examples = new object[]
        {
            new
            {
                // Each example pairs a sample file with the device_upsert and tag_upsert arguments
                // that read or write it, using the same field names the apply methods below
                // accept, so an assistant can copy them as a template.
                intent = "A test machine writing Log_{yyyy-MM-dd}.csv with a header row, read through the simple path",
                configuring = "C:\\TestMachine\\Logs\\Log_2026-10-03.csv: 'Sample;Force;Elongation' then rows such as '0412;12,5;3,1'",
                deviceUpsert = new
                {
                    name = "Tensile tester", driver = "File",
                    fileFolder = "C:\\TestMachine\\Logs", fileName = "Log_{yyyy-MM-dd}.csv", fileFormat = "Delimited",
                },
                upsertTag = new object[]
                {
                    new { name = "Force", address = "Force", opcUaType = "Double", note = "the last row; the separator ';' and the decimal comma are read off the file" },
                    new { name = "Sample", address = "Sample", opcUaType = "String", note = "a String keeps the leading zero of 0412" },
                    new { name = "Last change", fileSource = "Modified", opcUaType = "DateTime" },
                },
            },
            new
            {
                intent = "An inbox of JSON result files, one per sample",
                configuring = "\\\\lab-pc\\results\\Result_0413.json: {\"sample\":\"0413\",\"result\":{\"force\":12.5,\"ok\":true}}",
                deviceUpsert = new
                {
                    name = "Results", driver = "File", fileFolder = "\\\\lab-pc\\results",
                    fileName = "Result_*.json", fileMode = "Inbox", fileFormat = "Json",
                },
                upsertTag = new object[]
                {
                    new { name = "Force", address = "result.force", opcUaType = "Double" },
                    new { name = "Pass", address = "result.ok", opcUaType = "Boolean" },
                    new { name = "Sample", address = "sample", opcUaType = "String" },
                    new { name = "File", fileSource = "Name", opcUaType = "String", note = "which file the values came from" },
                },
            },
            new
            {
                intent = "Appending a line with the date and the value, for another program to read",
                deviceUpsert = new
                {
                    name = "Run log", driver = "File", fileFolder = "D:\\Records", fileName = "run.csv",
                    fileFormat = "Delimited", fileWrites = true, fileHeaderText = "Time;Pressure", fileDecimal = "Comma",
                },
                upsertTag = new object[]
                {
                    new { name = "Line", fileSource = "Value", accessType = "WriteOnly", fileWriteMode = "AppendLine", fileLineTemplate = "{datetime};{value:0.00}",
                          opcUaType = "Double", note = "writing 12.5 appends '2026-10-03 14:05:09;12,50'" },
                    new { name = "File", fileSource = "Name", accessType = "ReadAndWrite", opcUaType = "String",
                          note = "writing 'SN1234.csv' makes every later line go to D:\\Records\\SN1234.csv" },
                },
            },
        },
    };

    /// <summary>
    /// Sorts the source's allowed types with their default ordering before turning them into names,
    /// so the list comes out in the same order on every call whatever order the set holds them in.
    /// </summary>
    private static string[] TypeNames(FileTagSource source)
        => FileTagAddress.TypesFor(source).OrderBy(type => type).Select(type => type.ToString()).ToArray();

    /// <summary>
    /// Applies the File device fields a device_upsert call gave to the device about to be saved,
    /// or of a new device, or refuses them: the shape the device will open under is checked the
    /// way the panel's device form checks it, and turning writing off is refused while one of the
    /// device's tags still writes.
    /// fileLineEnd follows writing: with writing off, it returns to Automatic.
    /// </summary>
    private static object? ApplyFileDeviceFields(Device target, string? fileFolder, string? fileName,
        string? fileMode, string? fileFormat, string? fileEncoding, string? fileSeparator, string? fileDecimal,
        int? fileHeaderRow, bool? fileWrites, string? fileHeaderText, string? fileLineEnd)
    {
        // Records whether the call named any file field at all. The flag matters only for a device
        // of another driver, where it decides between a refusal and a silent null.
        bool supplied = fileFolder is not null || fileName is not null || fileMode is not null || fileFormat is not null
            || fileEncoding is not null || fileSeparator is not null || fileDecimal is not null
            || fileHeaderRow is not null || fileWrites is not null || fileHeaderText is not null || fileLineEnd is not null;
        // A non-File device that got no file fields is not this method's concern and passes with
        // null; one that got any of them is refused, so that stray fields are reported to the
        // caller instead of being ignored.
        if (target.DriverKind != DriverKind.File)
        {
            return supplied ? Error("The file* fields apply only to File devices.", "Remove them or pass driver 'File'.") : null;
        }

        // All six enum fields are parsed before anything is checked or assigned. The chain stops
        // at the first bad value, whose error arrives in failure, so a call with a bad fileFormat
        // changes nothing on the target.
        if (!TryParseOptional(fileMode, out FileDeviceMode? mode, out object? failure)
            || !TryParseOptional(fileFormat, out FileContentFormat? format, out failure)
            || !TryParseOptional(fileEncoding, out FileTextEncoding? encoding, out failure)
            || !TryParseOptional(fileSeparator, out FileFieldSeparator? separator, out failure)
            || !TryParseOptional(fileDecimal, out FileDecimalSeparator? decimalSeparator, out failure)
            || !TryParseOptional(fileLineEnd, out FileLineEnd? lineEnding, out failure))
        {
            // The target is still untouched here, because every assignment happens further down,
            // after all checks have passed.
            return failure;
        }

        // The effective values merge the call with what is stored. For example, a call that omits
        // fileWrites on a device already writing keeps writes true, and omitting fileMode keeps
        // the stored mode for the endpoint check.
        bool writes = fileWrites ?? target.FileWrites;
        FileDeviceMode effectiveMode = mode ?? target.FileDeviceMode;
        // An empty header text and an Automatic line end are the "nothing set" values, so they
        // pass on a device that does not write. Only a real header or an explicit CrLf or Lf is
        // refused while writing is off.
        if (!writes && ((fileHeaderText is not null && fileHeaderText.Length > 0) || (lineEnding is not null && lineEnding != FileLineEnd.Automatic)))
        {
            return Error("fileHeaderText and fileLineEnd apply only to a device that writes.", "Pass fileWrites=true with them, or omit them.");
        }

        // The tag check runs only when the call explicitly turns writing off. Omitting fileWrites,
        // or passing false on a device that already does not write but still holds writing tags,
        // reaches no refusal here.
        if (fileWrites == false && target.Tags.Any(tag => tag.AccessType != TagAccessType.ReadOnly))
        {
            // The refusal names every tag that is not read only, so the caller can make each of
            // them ReadOnly or delete it in one pass.
            string writing = string.Join(", ", target.Tags.Where(tag => tag.AccessType != TagAccessType.ReadOnly).Select(tag => tag.Name));
            return Error($"Tags of '{target.Name}' write to the file ({writing}); turning writing off would leave them writing to nothing.",
                "Make them read only with tag_upsert accessType=ReadOnly first, or delete them.");
        }

        // Null keeps the stored value, blank or whitespace clears it to null, and anything else is
        // stored trimmed. For example, "  C:\Test " becomes "C:\Test", and "   " leaves the device
        // without a folder, which the endpoint check then judges.
        string? folder = fileFolder is null ? target.FileFolder : (fileFolder.Trim().Length == 0 ? null : fileFolder.Trim());
        string? name = fileName is null ? target.FileName : (fileName.Trim().Length == 0 ? null : fileName.Trim());
        int headerRow = fileHeaderRow ?? target.FileHeaderRow;
        // Unlike the folder and the name, the header text is not trimmed. Only an empty string
        // clears it, so surrounding spaces the caller passes are kept in the written header line.
        string? header = fileHeaderText is null ? target.FileHeaderText : (fileHeaderText.Length == 0 ? null : fileHeaderText);
        // The endpoint check gets the merged shape: the given values where present, the stored
        // ones otherwise. This way a call that changes only fileMode is still checked against the
        // device's existing folder and name.
        FileDeviceFault fault = FileEndpoint.Check(folder, name, effectiveMode, format ?? target.FileFormat,
            headerRow, writes, header);
        if (fault != FileDeviceFault.None)
        {
            // The fault code is turned into a caller-facing message and hint, quoting the folder
            // or name as they were after trimming.
            return FileDeviceFaultError(folder, name, fault);
        }

        // The assignments start only here, after every refusal above, so the device is changed
        // only by a call that passed all the checks.
        target.FileFolder = folder;
        target.FileName = name;
        target.FileDeviceMode = effectiveMode;
        // The optional enum fields are overwritten only when the call gave them. A field the
        // caller omitted keeps its stored setting, for example an encoding chosen earlier.
        if (format is not null) target.FileFormat = format.Value;
        if (encoding is not null) target.FileEncoding = encoding.Value;
        if (separator is not null) target.FileSeparator = separator.Value;
        if (decimalSeparator is not null) target.FileDecimal = decimalSeparator.Value;
        target.FileHeaderRow = headerRow;
        target.FileWrites = writes;
        // The header is kept only while the device writes, so turning writing off drops a stored
        // header instead of leaving it to reappear the next time writing is turned on.
        target.FileHeaderText = writes ? header : null;
        if (lineEnding is not null) target.FileLineEnd = lineEnding.Value;
        // This runs after the given line end is applied, so with writing off the device always
        // ends at Automatic; the check at the top has already refused any other line end for such
        // a device.
        if (!writes) target.FileLineEnd = FileLineEnd.Automatic;
        return null;
    }

    /// <summary>The shared refusal for a device's file endpoint shape, worded for the caller.</summary>
    private static object? FileDeviceFaultError(string? folder, string? name, FileDeviceFault fault) => fault switch
    {
        FileDeviceFault.FolderNotAbsolute => Error(
            $"fileFolder '{folder}' is not a full path.",
            @"Pass a drive and a folder, e.g. C:\TestMachine\Logs, or a share and a folder under it, e.g. \\lab-pc\results."),
        FileDeviceFault.FolderInvalid => Error(
            $"fileFolder '{folder}' is not a folder this station can read.",
            @"Pass a drive and a folder, or \\server\share\folder; no '*', '?', '|', '<', '>' or quotes, and no device path (\\?\)."),
        FileDeviceFault.NameRequired => Error(
            "The device names no file.",
            "Pass fileName: a file name such as last.csv or Log_{yyyy-MM-dd}.csv, or, with fileMode=Inbox, a pattern such as Test_*.csv."),
        FileDeviceFault.NameNotRelative => Error(
            $"fileName '{name}' is a full path.",
            "Pass the name inside fileFolder only, e.g. last.csv or results\\last.csv; the folder goes in fileFolder."),
        FileDeviceFault.NameEscapesFolder => Error(
            $"fileName '{name}' climbs out of the folder with '..'.",
            "Pass a name inside fileFolder; the driver never leaves its folder."),
        FileDeviceFault.NameInvalidCharacter => Error(
            $"fileName '{name}' holds a character no file name holds, or a part ending with a dot or a space.",
            "Remove ':', '|', '<', '>', quotes and control characters; a date part must not write ':' (use {HH-mm}, not {HH:mm})."),
        FileDeviceFault.NameReserved => Error(
            $"fileName '{name}' is a name Windows keeps for a device (CON, NUL, COM1, ...).",
            "Pass another name."),
        FileDeviceFault.NameHasWildcard => Error(
            $"fileName '{name}' holds '*' or '?', which only an inbox's pattern takes.",
            "Pass one file's name, or fileMode=Inbox to read every file matching the pattern."),
        FileDeviceFault.InboxNameHasFolder => Error(
            $"fileName '{name}' names a subfolder, and an inbox is the folder itself.",
            "Put the subfolder in fileFolder and pass only the pattern, e.g. *.csv."),
        FileDeviceFault.NamePatternInvalid => Error(
            $"fileName '{name}' has a date part that is not closed or not a .NET date format.",
            "Write date parts between braces, e.g. Log_{yyyy-MM-dd}.csv; '{{' and '}}' are braces of the name."),
        FileDeviceFault.HeaderRowOutOfRange => Error(
            "fileHeaderRow is out of range.",
            "Pass 0 (no header row) or the line holding the column names, 1 to 1000; default 1."),
        FileDeviceFault.WritesInInbox => Error(
            "An inbox is only read; fileWrites=true is refused for it.",
            "Pass fileWrites=false, or fileMode=SingleFile to write to one file."),
        _ => Error(
            "fileHeaderText holds a line break; it is one line.",
            "Pass the header line alone, e.g. Time;Pressure."),
    };

    /// <summary>
    /// Applies the File tag fields a tag_upsert call gave to the tag saved onto its owner:
    /// checks the call against the owning device's shape (the read addressing follows its format,
    /// a created tag starts read only) and refuses it with the reason, like the panel's tag form does.
    /// file* fields given for a tag of another driver are refused.
    /// </summary>
    private static object? ApplyFileTagFields(Device owner, Tag target, bool created, bool typeGiven,
        bool accessGiven, string? fileSource, string? fileRow, int? fileRowNumber, string? fileKeyColumn,
        string? fileMatchText, string? fileWriteMode, string? fileLineTemplate,
        string? valueExtraction, int? valueStart, int? valueLength, string? valueSeparator, int? valueField,
        string? valuePattern)
    {
        // Only the file* fields count towards refusing a non-File tag here. The value* extraction
        // fields are shared with the generic driver's grammar, so they are not part of this flag.
        bool fileField = fileSource is not null || fileRow is not null || fileRowNumber is not null
            || fileKeyColumn is not null || fileMatchText is not null || fileWriteMode is not null
            || fileLineTemplate is not null;
        // A tag of another driver that got no file* fields passes with null and is left unchanged.
        // One that got any of them is refused and pointed to driver_capabilities.
        if (owner.DriverKind != DriverKind.File)
        {
            return fileField
                ? Error("The file* fields apply only to File tags.", "Remove them; call driver_capabilities for how this driver's tags are addressed.")
                : null;
        }

        // The four enum fields are parsed before any assignment, so a bad value leaves the tag
        // exactly as it was stored.
        if (!TryParseOptional(fileSource, out FileTagSource? source, out object? failure)
            || !TryParseOptional(fileRow, out FileRowSelector? row, out failure)
            || !TryParseOptional(fileWriteMode, out FileWriteMode? writeMode, out failure)
            || !TryParseOptional(valueExtraction, out GenericExtraction? extraction, out failure))
        {
            return failure;
        }

        // The line-extraction grammar is accepted only under a Text device. The hint follows the
        // owner's format: a column and a row for Delimited, a path in address otherwise.
        if ((valueExtraction is not null || valueStart is not null || valueLength is not null
                || valueSeparator is not null || valueField is not null || valuePattern is not null)
            && owner.FileFormat != FileContentFormat.Text)
        {
            return Error($"valueExtraction and its fields apply only to a File device whose fileFormat is Text; '{owner.Name}' reads {owner.FileFormat}.",
                owner.FileFormat == FileContentFormat.Delimited
                    ? "Pass the column in address and the row with fileRow."
                    : "Pass the path in address.");
        }

        // The source the tag had before this call is captured here, with an unset source counting
        // as Value. The type rule below needs it to tell whether the tag's type was only the
        // natural type of its old source.
        FileTagSource previous = target.FileSource ?? FileTagSource.Value;
        if (source is not null) target.FileSource = source;
        // Last is stored as null, the unset default, so a tag set to Last explicitly and one never
        // set read the same way.
        if (row is not null) target.FileRow = row == FileRowSelector.Last ? null : row;
        if (fileRowNumber is not null) target.FileRowNumber = fileRowNumber;
        // A blank key column clears it, and any other value is trimmed; the key column may name a
        // column by header name or by number.
        if (fileKeyColumn is not null) target.FileKeyColumn = fileKeyColumn.Trim().Length == 0 ? null : fileKeyColumn.Trim();
        // Match text is not trimmed, because spaces can be part of what a line must contain. Only
        // an empty string clears it.
        if (fileMatchText is not null) target.FileMatchText = fileMatchText.Length == 0 ? null : fileMatchText;
        if (writeMode is not null) target.FileWriteMode = writeMode;
        // An empty template clears it, and the AppendLine write then takes the value written as
        // the whole line.
        if (fileLineTemplate is not null) target.FileLineTemplate = fileLineTemplate.Length == 0 ? null : fileLineTemplate;
        if (extraction is not null) target.GenericExtraction = extraction;
        if (valueStart is not null) target.GenericStart = valueStart;
        if (valueLength is not null) target.GenericLength = valueLength;
        // An empty separator clears the setting instead of storing an empty separator, which could
        // not split a line.
        if (valueSeparator is not null) target.GenericSeparator = valueSeparator.Length == 0 ? null : valueSeparator;
        if (valueField is not null) target.GenericField = valueField;
        if (valuePattern is not null) target.GenericPattern = valuePattern.Length == 0 ? null : valuePattern;

        // The source after this call, again treating unset as Value; the type, address and final
        // checks below all work from it.
        FileTagSource effectiveSource = target.FileSource ?? FileTagSource.Value;
        // With opcUaType omitted, the tag takes its source's natural type when it is created,
        // when its type does not fit the source, or when it still carries the natural type
        // of the source it had before.
        if (!typeGiven)
        {
            // A type the caller chose and that still fits the new source is kept. A type that no
            // longer fits is replaced. A type that was merely the old source's natural type
            // follows the source to its new natural type, while a type set deliberately to
            // something else is left alone.
            if (created
                || !FileTagAddress.TypesFor(effectiveSource).Contains(target.OpcUaType)
                || (effectiveSource != previous && target.OpcUaType == FileTagAddress.NaturalTypeFor(previous)))
            {
                target.OpcUaType = FileTagAddress.NaturalTypeFor(effectiveSource);
            }
        }

        // Only a newly created tag with no accessType given is forced to read only; an update
        // without accessType keeps the access the tag already had.
        if (!accessGiven && created) target.AccessType = TagAccessType.ReadOnly;
        // Only a Value tag reads through an address, so any other source drops it, and a leftover
        // column or path does not show on, say, a Modified tag.
        if (effectiveSource != FileTagSource.Value) target.Address = string.Empty;

        // The final check runs on the tag with all the fields above already written onto it, so it
        // judges the tag's shape against its owner as it would be saved.
        FileTagFault fault = FileTagAddress.Check(owner, target);
        return fault == FileTagFault.None ? null : FileTagFaultError(owner, target, fault);
    }
}
