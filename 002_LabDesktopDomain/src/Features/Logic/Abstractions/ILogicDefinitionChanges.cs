/*
 * Exposes one Changed event, declared non-nullable and carrying no payload.
 */
namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface ILogicDefinitionChanges
{
    event System.EventHandler Changed;
}
