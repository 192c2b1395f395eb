/*
 * Defines a named, ordered step of a process model that owns its commands. The copy constructor
 * gives the copy a fresh Id and duplicates each command in sorted order, pointing each duplicate
 * at the new action's Id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class ProcessAction
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ModelId { get; set; }
    public ProcessModel? Model { get; set; }

    public required string Name { get; set; }
    public int Order { get; set; }
    public ICollection<ProcessActionCommand> Commands { get; set; } = [];

    /// <summary>
    /// Builds a new list on every read, sorted by Order with Id breaking ties, so commands with
    /// equal Order still come out in a fixed sequence.
    /// </summary>
    public IReadOnlyList<ProcessActionCommand> OrderedCommands =>
        [.. Commands.OrderBy(static command => command.Order).ThenBy(static command => command.Id)];

    public ProcessAction()
    {
    }

    [SetsRequiredMembers]
    public ProcessAction(ProcessAction source)
    {
        ArgumentNullException.ThrowIfNull(source);

        Name = source.Name;
        Order = source.Order;

        foreach (var command in source.OrderedCommands)
        {
            Commands.Add(new ProcessActionCommand(command)
            {
                ActionId = Id,
            });
        }
    }
}
