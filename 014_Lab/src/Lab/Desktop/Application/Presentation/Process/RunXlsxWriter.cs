/*
 * Exports one data-acquisition run as an XLSX workbook: a "Run" sheet of run fields and metadata,
 * followed by one or more datalog sheets with a timestamp column and a value/quality column pair
 * per channel. Inputs are validated before any output is produced, including the column count and
 * the length of every fixed text. The public overloads set the per-sheet data row limit to the
 * format's maximum, while the internal overloads accept a smaller limit. Rows are streamed with
 * OpenXmlWriter into each worksheet part as acquisitions arrive. A new datalog sheet is opened
 * whenever the current one is full.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// The class is stateless and holds only constants, so every call builds its own package and
/// concurrent exports share no data.
/// </summary>
public static class RunXlsxWriter
{
    /// <summary>
    /// Row and column limits of a worksheet. ExcelMaxColumns also keeps column names to at most
    /// three letters, which the buffer in GetColumnName depends on.
    /// </summary>
    private const int ExcelMaxRows = 1_048_576;
    private const int ExcelMaxColumns = 16_384;
    /// <summary>
    /// Longest text a cell may hold; ValidateText rejects anything longer.
    /// </summary>
    private const int ExcelMaxCellTextLength = 32_767;
    /// <summary>
    /// Row 1 of every datalog sheet is the header, so at most 1,048,575 data rows fit on one sheet.
    /// </summary>
    private const int DefaultMaxDataRowsPerSheet = ExcelMaxRows - 1;
    /// <summary>
    /// These are indexes into the CellFormats list built by AddStyles: 0 is the default format and
    /// 1 is the bold header format.
    /// </summary>
    private const uint DefaultStyleIndex = 0;
    private const uint HeaderStyleIndex = 1;

    /// <summary>
    /// Streams the run workbook directly to <paramref name="filePath"/>.
    /// </summary>
    public static Task WriteAsync(
        string filePath,
        DaqSession session,
        DaqHistory history,
        IReadOnlyList<RunMetadataValue> metadata,
        IAsyncEnumerable<DaqAcquisition> acquisitions,
        ILocalizationService localization,
        IStringLocalizer text,
        CancellationToken cancellationToken = default)
        => WriteAsync(
            filePath,
            session,
            history,
            metadata,
            acquisitions,
            localization,
            text,
            DefaultMaxDataRowsPerSheet,
            cancellationToken);

    /// <summary>
    /// Streams the run workbook directly to the supplied writable stream.
    /// </summary>
    public static Task WriteAsync(
        Stream destination,
        DaqSession session,
        DaqHistory history,
        IReadOnlyList<RunMetadataValue> metadata,
        IAsyncEnumerable<DaqAcquisition> acquisitions,
        ILocalizationService localization,
        IStringLocalizer text,
        CancellationToken cancellationToken = default)
        => WriteAsync(
            destination,
            session,
            history,
            metadata,
            acquisitions,
            localization,
            text,
            DefaultMaxDataRowsPerSheet,
            cancellationToken);

    /// <summary>
    /// This overload creates or truncates the file and deletes it again if anything fails, so a
    /// cancelled or failed export leaves no partial workbook at the path.
    /// </summary>
    internal static async Task WriteAsync(
        string filePath,
        DaqSession session,
        DaqHistory history,
        IReadOnlyList<RunMetadataValue> metadata,
        IAsyncEnumerable<DaqAcquisition> acquisitions,
        ILocalizationService localization,
        IStringLocalizer text,
        int maxDataRowsPerSheet,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // Validation runs before the file is opened, so bad arguments or oversize fixed text never
        // create or truncate a file.
        ValidateInputs(session, history, metadata, acquisitions, localization, text, maxDataRowsPerSheet);

        try
        {
            // The 64 KiB buffer with asynchronous, sequential I/O suits the single forward pass in
            // which the package parts are written.
            FileStream stream = new(
                filePath,
                FileMode.Create,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 64 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            // The stream is disposed inside the try block, so it is already closed when the catch
            // block tries to delete the file.
            await using (stream)
            {
                await WriteCoreAsync(
                    stream,
                    session,
                    history,
                    metadata,
                    acquisitions,
                    localization,
                    text,
                    maxDataRowsPerSheet,
                    cancellationToken).ConfigureAwait(false);
            }
        }
        catch
        {
            try
            {
                File.Delete(filePath);
            }
            catch
            {
                // The original write failure is the useful diagnostic here.
            }

            // A bare throw keeps the original exception and its stack trace, including
            // OperationCanceledException when the export was cancelled.
            throw;
        }
    }

    /// <summary>
    /// This method is not async, so argument errors throw synchronously from the call rather than
    /// through the returned task. It does no cleanup on failure, so the caller's stream may be left
    /// holding partial output.
    /// </summary>
    internal static Task WriteAsync(
        Stream destination,
        DaqSession session,
        DaqHistory history,
        IReadOnlyList<RunMetadataValue> metadata,
        IAsyncEnumerable<DaqAcquisition> acquisitions,
        ILocalizationService localization,
        IStringLocalizer text,
        int maxDataRowsPerSheet,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite)
        {
            throw new ArgumentException("The XLSX destination stream must be writable.", nameof(destination));
        }

        ValidateInputs(session, history, metadata, acquisitions, localization, text, maxDataRowsPerSheet);
        return WriteCoreAsync(
            destination,
            session,
            history,
            metadata,
            acquisitions,
            localization,
            text,
            maxDataRowsPerSheet,
            cancellationToken);
    }

    /// <summary>
    /// Writes the Run sheet, then streams every acquisition into datalog sheets, then saves the
    /// workbook part. Because autoSave is set, the package parts are saved when the document is
    /// disposed at the end of the using scope.
    /// </summary>
    private static async Task WriteCoreAsync(
        Stream destination,
        DaqSession session,
        DaqHistory history,
        IReadOnlyList<RunMetadataValue> metadata,
        IAsyncEnumerable<DaqAcquisition> acquisitions,
        ILocalizationService localization,
        IStringLocalizer text,
        int maxDataRowsPerSheet,
        CancellationToken cancellationToken)
    {
        // Stops on a cancellation that was already requested, before any package is created on the
        // destination.
        cancellationToken.ThrowIfCancellationRequested();
        using SpreadsheetDocument document = SpreadsheetDocument.Create(
            destination,
            SpreadsheetDocumentType.Workbook,
            autoSave: true);

        WorkbookPart workbookPart = document.AddWorkbookPart();
        // Sheets starts empty; AddWorksheetPart appends one Sheet entry per worksheet, in the
        // order the worksheets are created.
        workbookPart.Workbook = new Workbook(
            new BookViews(new WorkbookView()),
            new Sheets());
        AddStyles(workbookPart);

        Sheets sheets = workbookPart.Workbook.GetFirstChild<Sheets>()!;
        // Sheet ids are 1 for Run, then 2, 3 and so on for the datalog sheets in creation order.
        uint nextSheetId = 1;
        WriteRunSheet(workbookPart, sheets, nextSheetId++, session, history, metadata, localization);

        // Channels are sorted by ChannelIndex once, and the headers, widths and every row use this
        // same array, so each column pair stays with its channel. For example, three channels need
        // 1 + 6 = 7 columns, which gives lastColumn "G".
        DaqChannelSnapshot[] channels = history.Channels.OrderBy(static channel => channel.ChannelIndex).ToArray();
        string lastColumn = GetColumnName(1 + (channels.Length * 2));
        int datalogNumber = 1;
        // Counts the data rows in the open sheet; the header row is not included.
        int rowsInCurrentDatalog = 0;
        // Only one datalog writer is open at a time. It is disposed before the next sheet starts,
        // and by the finally block if the loop throws.
        OpenXmlWriter? datalogWriter = null;
        try
        {
            datalogWriter = StartDatalogSheet(
                workbookPart,
                sheets,
                nextSheetId++,
                DatalogSheetName(datalogNumber),
                channels);

            await foreach (DaqAcquisition acquisition in acquisitions.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The rollover check runs before a row is written, so a new sheet opens only when
                // another acquisition actually arrives. With a limit of 3, seven acquisitions fill
                // sheets of 3, 3 and 1 rows, and six acquisitions give two full sheets with no
                // empty third one.
                if (rowsInCurrentDatalog == maxDataRowsPerSheet)
                {
                    CompleteDatalogSheet(datalogWriter!, lastColumn, rowsInCurrentDatalog);
                    datalogWriter!.Dispose();
                    datalogWriter = null;
                    datalogNumber++;
                    rowsInCurrentDatalog = 0;
                    datalogWriter = StartDatalogSheet(
                        workbookPart,
                        sheets,
                        nextSheetId++,
                        DatalogSheetName(datalogNumber),
                        channels);
                }

                // Data rows start at row 2, below the header. The checked conversion raises an
                // exception instead of wrapping the row index.
                WriteDatalogRow(
                    datalogWriter!,
                    checked((uint)rowsInCurrentDatalog + 2),
                    acquisition,
                    channels,
                    localization,
                    text);
                rowsInCurrentDatalog++;
            }

            // With no acquisitions, the single Datalog sheet is still completed, holding only its
            // header row and a filter over row 1.
            CompleteDatalogSheet(datalogWriter!, lastColumn, rowsInCurrentDatalog);
            datalogWriter!.Dispose();
            datalogWriter = null;
        }
        finally
        {
            // The writer is non-null here only when the loop left by an exception, because the
            // normal path has already disposed and cleared it.
            datalogWriter?.Dispose();
        }

        // The workbook is saved last so that its Sheets list includes every datalog sheet created
        // while streaming.
        workbookPart.Workbook.Save();
    }

    /// <summary>
    /// Checks everything that is known before writing: the row limit, the column count, and the run
    /// rows, metadata and channel headers. String values inside acquisitions can only be measured
    /// while streaming, in MeasuredTextCell.
    /// </summary>
    private static void ValidateInputs(
        DaqSession session,
        DaqHistory history,
        IReadOnlyList<RunMetadataValue> metadata,
        IAsyncEnumerable<DaqAcquisition> acquisitions,
        ILocalizationService localization,
        IStringLocalizer text,
        int maxDataRowsPerSheet)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(acquisitions);
        ArgumentNullException.ThrowIfNull(text);
        // The accepted range is 1 to 1,048,575 data rows per sheet.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDataRowsPerSheet, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            maxDataRowsPerSheet,
            DefaultMaxDataRowsPerSheet);

        // One timestamp column plus two columns per channel, counted as long. For example, 8,191
        // channels need 16,383 columns and pass, while 8,192 channels need 16,385 and throw.
        long datalogColumns = history.Channels.Count * 2L;
        long totalColumns = 1L + datalogColumns;
        if (totalColumns > ExcelMaxColumns)
        {
            throw new InvalidOperationException(text["Export_XlsxTooManyColumns", ScalarReadout.Number(totalColumns, 0, localization), ScalarReadout.Number(ExcelMaxColumns, 0, localization)]);
        }

        // RunRows is built here and again in WriteRunSheet, with the same formatting both times.
        foreach ((string name, string value) in RunRows(session, history, localization))
        {
            ValidateText(name, localization, text);
            ValidateText(value, localization, text);
        }

        foreach (RunMetadataValue row in metadata)
        {
            ValidateText(row.Name, localization, text);
            // A null metadata value is written as empty text, so it is measured as empty text.
            ValidateText(row.Value ?? string.Empty, localization, text);
        }

        foreach (DaqChannelSnapshot channel in history.Channels)
        {
            string header = ChannelHeader(channel);
            ValidateText(header, localization, text);
            // Matches the quality header text that StartDatalogSheet writes for each channel.
            ValidateText(header + " Quality", localization, text);
        }
    }

    /// <summary>
    /// Builds the single stylesheet shared by all sheets. Each Count must match the number of
    /// children listed. Cell format 1, the header style, combines font 1 (bold, white) with fill 2,
    /// the solid fill. Fills 0 and 1 are the none and gray125 patterns at the head of the list,
    /// which is why the header uses index 2.
    /// </summary>
    private static void AddStyles(WorkbookPart workbookPart)
    {
        WorkbookStylesPart stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
        stylesPart.Stylesheet = new Stylesheet(
            new Fonts(
                new Font(
                    new FontSize { Val = 11 },
                    new Color { Theme = 1U },
                    new FontName { Val = "Calibri" },
                    new FontFamilyNumbering { Val = 2 },
                    new FontScheme { Val = FontSchemeValues.Minor }),
                new Font(
                    new Bold(),
                    new FontSize { Val = 11 },
                    new Color { Rgb = "FFFFFFFF" },
                    new FontName { Val = "Calibri" },
                    new FontFamilyNumbering { Val = 2 },
                    new FontScheme { Val = FontSchemeValues.Minor }))
            {
                Count = 2
            },
            new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                new Fill(new PatternFill(
                    new ForegroundColor { Rgb = "FF0369A1" },
                    new BackgroundColor { Indexed = 64U }) { PatternType = PatternValues.Solid }))
            {
                Count = 3
            },
            new Borders(new Border(
                new LeftBorder(),
                new RightBorder(),
                new TopBorder(),
                new BottomBorder(),
                new DiagonalBorder()))
            {
                Count = 1
            },
            new CellStyleFormats(new CellFormat())
            {
                Count = 1
            },
            new CellFormats(
                new CellFormat(),
                new CellFormat
                {
                    FontId = 1,
                    FillId = 2,
                    BorderId = 0,
                    ApplyFont = true,
                    ApplyFill = true,
                    ApplyAlignment = true,
                    Alignment = new Alignment
                    {
                        Horizontal = HorizontalAlignmentValues.Left,
                        Vertical = VerticalAlignmentValues.Center
                    }
                })
            {
                Count = 2
            },
            new CellStyles(new CellStyle
            {
                Name = "Normal",
                FormatId = 0,
                BuiltinId = 0
            })
            {
                Count = 1
            });
        stylesPart.Stylesheet.Save();
    }

    /// <summary>
    /// Writes the Run sheet in one pass: a header row, the fixed run rows, a second header row,
    /// then the metadata sorted by Order.
    /// </summary>
    private static void WriteRunSheet(
        WorkbookPart workbookPart,
        Sheets sheets,
        uint sheetId,
        DaqSession session,
        DaqHistory history,
        IReadOnlyList<RunMetadataValue> metadata,
        ILocalizationService localization)
    {
        using OpenXmlWriter writer = OpenXmlWriter.Create(AddWorksheetPart(workbookPart, sheets, sheetId, "Run"));
        // Elements follow the worksheet schema order: sheet views, then column widths, then sheet
        // data, then the auto filter.
        writer.WriteStartElement(new Worksheet());
        writer.WriteElement(SheetViews(freezeHeader: true));
        writer.WriteElement(new Columns(
            new Column { Min = 1, Max = 1, Width = 24, CustomWidth = true },
            new Column { Min = 2, Max = 2, Width = 64, CustomWidth = true }));
        writer.WriteStartElement(new SheetData());

        // rowCount always holds the next free row number.
        uint rowCount = 1;
        WriteTextRow(writer, rowCount++, [("Field", HeaderStyleIndex), ("Value", HeaderStyleIndex)]);
        foreach ((string name, string value) in RunRows(session, history, localization))
        {
            WriteTextRow(writer, rowCount++, [(name, DefaultStyleIndex), (value, DefaultStyleIndex)]);
        }

        WriteTextRow(writer, rowCount++, [("Metadata", HeaderStyleIndex), ("Value", HeaderStyleIndex)]);
        // OrderBy is a stable sort, so metadata entries with equal Order keep their input order.
        foreach (RunMetadataValue value in metadata.OrderBy(static value => value.Order))
        {
            WriteTextRow(writer, rowCount++, [(value.Name, DefaultStyleIndex), (value.Value ?? string.Empty, DefaultStyleIndex)]);
        }

        writer.WriteEndElement();
        // rowCount is one past the last row written. For example, 14 run rows and 2 metadata rows
        // fill rows 1 to 18, leave rowCount at 19, and give the filter "A1:B18".
        writer.WriteElement(new AutoFilter { Reference = $"A1:B{rowCount - 1}" });
        writer.WriteEndElement();
    }

    /// <summary>
    /// Opens a datalog sheet and writes its header row, then returns the writer still positioned
    /// inside SheetData. The caller adds the data rows, then must call CompleteDatalogSheet and
    /// dispose the writer.
    /// </summary>
    private static OpenXmlWriter StartDatalogSheet(
        WorkbookPart workbookPart,
        Sheets sheets,
        uint sheetId,
        string name,
        IReadOnlyList<DaqChannelSnapshot> channels)
    {
        OpenXmlWriter writer = OpenXmlWriter.Create(AddWorksheetPart(workbookPart, sheets, sheetId, name));
        writer.WriteStartElement(new Worksheet());
        writer.WriteElement(SheetViews(freezeHeader: true));

        // Width is derived from the header length. For the header "Temp [C]" (8 characters), the
        // value column gets 10 clamped up to 12, and the quality column gets 18.
        Columns columns = new(new Column { Min = 1, Max = 1, Width = 30, CustomWidth = true });
        uint columnIndex = 2;
        foreach (DaqChannelSnapshot channel in channels)
        {
            string header = ChannelHeader(channel);
            columns.Append(
                new Column
                {
                    Min = columnIndex,
                    Max = columnIndex,
                    Width = Math.Clamp(header.Length + 2d, 12, 30),
                    CustomWidth = true
                },
                new Column
                {
                    Min = columnIndex + 1,
                    Max = columnIndex + 1,
                    Width = Math.Clamp(header.Length + 10d, 16, 32),
                    CustomWidth = true
                });
            columnIndex += 2;
        }

        writer.WriteElement(columns);
        writer.WriteStartElement(new SheetData());

        List<(string Text, uint StyleIndex)> headers =
        [
            ("Timestamp", HeaderStyleIndex)
        ];

        foreach (DaqChannelSnapshot channel in channels)
        {
            string header = ChannelHeader(channel);
            headers.Add((header, HeaderStyleIndex));
            headers.Add((header + " Quality", HeaderStyleIndex));
        }

        WriteTextRow(writer, 1, headers);
        return writer;
    }

    /// <summary>
    /// Closes SheetData, adds a filter over the header and data rows, then closes Worksheet. For
    /// example, 1,000 rows with last column G give the filter "A1:G1001".
    /// </summary>
    private static void CompleteDatalogSheet(OpenXmlWriter writer, string lastColumnName, int dataRowCount)
    {
        writer.WriteEndElement();
        writer.WriteElement(new AutoFilter { Reference = $"A1:{lastColumnName}{dataRowCount + 1}" });
        writer.WriteEndElement();
    }

    /// <summary>
    /// Writes one row: a localized timestamp, then a value cell and a quality cell for each channel
    /// in the sorted channel order.
    /// </summary>
    private static void WriteDatalogRow(
        OpenXmlWriter writer,
        uint rowIndex,
        DaqAcquisition acquisition,
        IReadOnlyList<DaqChannelSnapshot> channels,
        ILocalizationService localization,
        IStringLocalizer text)
    {
        writer.WriteStartElement(new Row { RowIndex = rowIndex });
        uint columnIndex = 1;
        writer.WriteElement(TextCell(
            columnIndex++,
            rowIndex,
            DateTimeReadout.Timestamp(acquisition.Timestamp, localization),
            DefaultStyleIndex));

        foreach (DaqChannelSnapshot channel in channels)
        {
            DaqValueQuality quality = acquisition.QualityAt(channel.ChannelIndex);
            // A value is read only for Good quality; any other quality leaves the value cell empty
            // and marks it "Unavailable".
            object? value = quality == DaqValueQuality.Good ? acquisition.ValueAt(channel.ChannelIndex) : null;
            writer.WriteElement(ValueCell(columnIndex++, rowIndex, value, localization, text));
            writer.WriteElement(TextCell(columnIndex++, rowIndex, quality == DaqValueQuality.Good ? "Good" : "Unavailable", DefaultStyleIndex));
        }

        writer.WriteEndElement();
    }

    /// <summary>
    /// Cells go to columns A, B, C and so on, in list order.
    /// </summary>
    private static void WriteTextRow(
        OpenXmlWriter writer,
        uint rowIndex,
        IReadOnlyList<(string Text, uint StyleIndex)> values)
    {
        writer.WriteStartElement(new Row { RowIndex = rowIndex });
        for (int index = 0; index < values.Count; index++)
        {
            (string content, uint styleIndex) = values[index];
            writer.WriteElement(TextCell(checked((uint)index + 1), rowIndex, content, styleIndex));
        }

        writer.WriteEndElement();
    }

    /// <summary>
    /// Picks the cell form from the runtime type of the value.
    /// </summary>
    private static Cell ValueCell(uint columnIndex, uint rowIndex, object? value, ILocalizationService localization, IStringLocalizer text)
        => value switch
        {
            null => new Cell { CellReference = CellReference(columnIndex, rowIndex) },
            bool boolean => new Cell
            {
                CellReference = CellReference(columnIndex, rowIndex),
                DataType = CellValues.Boolean,
                CellValue = new CellValue(boolean ? "1" : "0")
            },
            long integer => new Cell
            {
                CellReference = CellReference(columnIndex, rowIndex),
                DataType = CellValues.Number,
                CellValue = new CellValue(integer.ToString(CultureInfo.InvariantCulture))
            },
            double number when double.IsFinite(number) => new Cell
            {
                CellReference = CellReference(columnIndex, rowIndex),
                DataType = CellValues.Number,
                CellValue = new CellValue(number.ToString("R", CultureInfo.InvariantCulture))
            },
            double number => TextCell(columnIndex, rowIndex, number.ToString("R", CultureInfo.InvariantCulture), DefaultStyleIndex),
            DateTimeOffset timestamp => TextCell(columnIndex, rowIndex, DateTimeReadout.Timestamp(timestamp, localization), DefaultStyleIndex),
            string content => MeasuredTextCell(columnIndex, rowIndex, content, localization, text),
            _ => MeasuredTextCell(columnIndex, rowIndex, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, localization, text)
        };

    /// <summary>
    /// Only text of unknown length comes through here; number, boolean and timestamp cells are
    /// short and skip the length check.
    /// </summary>
    private static Cell MeasuredTextCell(
        uint columnIndex,
        uint rowIndex,
        string content,
        ILocalizationService localization,
        IStringLocalizer text)
    {
        ValidateText(content, localization, text);
        return TextCell(columnIndex, rowIndex, content, DefaultStyleIndex);
    }

    /// <summary>
    /// Inline strings keep each cell self-contained, so no shared string table part is built.
    /// Preserve keeps leading and trailing spaces.
    /// </summary>
    private static Cell TextCell(uint columnIndex, uint rowIndex, string content, uint styleIndex = DefaultStyleIndex)
        => new()
        {
            CellReference = CellReference(columnIndex, rowIndex),
            DataType = CellValues.InlineString,
            StyleIndex = styleIndex,
            InlineString = new InlineString(new Text(content) { Space = SpaceProcessingModeValues.Preserve })
        };

    /// <summary>
    /// Hides the grid lines. With freezeHeader, row 1 becomes a frozen top pane and A2 is selected
    /// in the bottom pane; both callers pass true.
    /// </summary>
    private static SheetViews SheetViews(bool freezeHeader)
    {
        SheetView view = new()
        {
            WorkbookViewId = 0,
            ShowGridLines = false
        };

        if (freezeHeader)
        {
            view.Append(new Pane
            {
                VerticalSplit = 1,
                TopLeftCell = "A2",
                ActivePane = PaneValues.BottomLeft,
                State = PaneStateValues.Frozen
            },
            new Selection
            {
                Pane = PaneValues.BottomLeft,
                ActiveCell = "A2",
                SequenceOfReferences = new ListValue<StringValue> { InnerText = "A2" }
            });
        }

        return new SheetViews(view);
    }

    /// <summary>
    /// Creates the worksheet part and registers it in the sheet list through its relationship id.
    /// The names used, "Run", "Datalog", "Datalog 2" and so on, are all different.
    /// </summary>
    private static WorksheetPart AddWorksheetPart(
        WorkbookPart workbookPart,
        Sheets sheets,
        uint sheetId,
        string name)
    {
        WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
        sheets.Append(new Sheet
        {
            Id = workbookPart.GetIdOfPart(worksheetPart),
            SheetId = sheetId,
            Name = name
        });
        return worksheetPart;
    }

    /// <summary>
    /// Builds the fixed field/value pairs used both for validation and for the Run sheet.
    /// </summary>
    private static IReadOnlyList<(string Name, string Value)> RunRows(
        DaqSession session,
        DaqHistory history,
        ILocalizationService localization)
    {
        // A run without FinishedAt counts as in progress, which replaces both Finished At and
        // Result with "In progress".
        bool inProgress = history.FinishedAt is null;
        List<(string Name, string Value)> rows =
        [
            ("Run ID", session.Id.ToString("D", CultureInfo.InvariantCulture)),
            ("Run Name", history.Name),
            ("Model", history.ModelName ?? string.Empty),
            ("Model Revision", history.ModelRevision ?? string.Empty),
            ("Unit", history.UnitName ?? string.Empty),
            ("Procedure", history.ProcedureName ?? string.Empty),
            ("Started At", DateTimeReadout.Timestamp(history.StartedAt, localization)),
            ("Finished At", history.FinishedAt is { } finishedAt ? DateTimeReadout.Timestamp(finishedAt, localization) : "In progress"),
            ("Time Zone", DateTimeReadout.ZoneLabel()),
            ("State", session.State.ToString()),
            ("Result", inProgress ? "In progress" : VerdictCode(history.Verdict)),
            ("Termination", history.TerminationReason.ToString()),
            ("Interval (ms)", history.IntervalMs.ToString(CultureInfo.InvariantCulture))
        ];

        // The import rows appear only for imported sessions, placed between Interval and Notes.
        if (session.ImportedAt is { } importedAt)
        {
            rows.Add(("Imported At", DateTimeReadout.Timestamp(importedAt, localization)));
            rows.Add(("Imported From", session.ImportedFileName ?? string.Empty));
        }

        rows.Add(("Notes", history.Notes ?? string.Empty));
        return rows;
    }

    /// <summary>
    /// Any value other than the three listed maps to "None".
    /// </summary>
    private static string VerdictCode(RunVerdict verdict)
        => verdict switch
        {
            RunVerdict.Ok => "OK",
            RunVerdict.Nok => "NOK",
            RunVerdict.Indeterminate => "Indeterminate",
            _ => "None"
        };

    /// <summary>
    /// The alias is used unless it is null, empty or whitespace, and a non-empty unit is added in
    /// brackets. For example, name "P1" with no alias and unit "bar" gives "P1 [bar]".
    /// </summary>
    private static string ChannelHeader(DaqChannelSnapshot channel)
    {
        string baseName = string.IsNullOrWhiteSpace(channel.Alias) ? channel.Name : channel.Alias;
        return string.IsNullOrEmpty(channel.EngineeringUnit)
            ? baseName
            : $"{baseName} [{channel.EngineeringUnit}]";
    }

    /// <summary>
    /// Number 1 gives "Datalog" and number 2 gives "Datalog 2".
    /// </summary>
    private static string DatalogSheetName(int number)
        => number == 1 ? "Datalog" : $"Datalog {number}";

    /// <summary>
    /// Column 3 and row 5 give "C5".
    /// </summary>
    private static string CellReference(uint columnIndex, uint rowIndex)
        => $"{GetColumnName((int)columnIndex)}{rowIndex}";

    /// <summary>
    /// Converts a 1-based column number to letters (A to Z, then AA and so on), with no zero digit.
    /// Tracing 28: 27 % 26 = 1 gives "B", then 27 / 26 = 1, which becomes 0 and gives "A", so the
    /// result is "AB". An input of 0 returns an empty string. Three characters hold up to "XFD"
    /// (16,384), which the column check in ValidateInputs guarantees.
    /// </summary>
    private static string GetColumnName(int columnIndex)
    {
        Span<char> buffer = stackalloc char[3];
        int position = buffer.Length;
        for (int value = columnIndex; value > 0; value /= 26)
        {
            value--;
            buffer[--position] = (char)('A' + (value % 26));
        }

        return new string(buffer[position..]);
    }

    /// <summary>
    /// Throws a localized error that shows the actual length and the limit, both formatted as
    /// numbers.
    /// </summary>
    private static void ValidateText(string content, ILocalizationService localization, IStringLocalizer text)
    {
        if (content.Length > ExcelMaxCellTextLength)
        {
            throw new InvalidOperationException(text[
                "Export_XlsxCellTooLong",
                ScalarReadout.Number(content.Length, 0, localization),
                ScalarReadout.Number(ExcelMaxCellTextLength, 0, localization)]);
        }
    }
}
