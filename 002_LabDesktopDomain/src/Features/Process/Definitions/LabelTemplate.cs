/*
 * A label template is a named block of printer command bytes, stored with the text encoding used
 * to turn its bytes into text and back. It also holds an optional folder and source file name and
 * a UTC update time. A copy constructor duplicates a template.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class LabelTemplate
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public required string Name { get; set; }

    public string? FolderPath { get; set; }

    public string? SourceFileName { get; set; }

    public byte[] Commands { get; set; } = [];

    public LabelTemplateEncoding Encoding { get; set; }

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// True as soon as Commands holds at least one byte; an empty array means the template has no
    /// printer commands yet.
    /// </summary>
    public bool HasPrinterCommands => this.Commands.Length > 0;

    public LabelTemplate()
    {
    }

    /// <summary>
    /// Copies every property except Id, so the copy gets a fresh Guid from the initializer.
    /// Commands is duplicated into a new array, so later edits to one byte array do not show in the
    /// other.
    /// </summary>
    [SetsRequiredMembers]
    public LabelTemplate(LabelTemplate source)
    {
        ArgumentNullException.ThrowIfNull(source);

        this.Name = source.Name;
        this.FolderPath = source.FolderPath;
        this.SourceFileName = source.SourceFileName;
        this.Commands = source.Commands.ToArray();
        this.Encoding = source.Encoding;
        this.UpdatedAt = source.UpdatedAt;
    }
}
