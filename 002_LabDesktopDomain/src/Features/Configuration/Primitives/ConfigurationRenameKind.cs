/*
 * Lists the kinds of configuration item a rename can target, from devices and tags to
 * process-model parts.
 */
namespace Lab.Desktop.Domain.Features.Configuration.Primitives;

public enum ConfigurationRenameKind
{
    Device,

    Tag,

    Variable,

    Alarm,

    Image,

    Icon,

    Color,

    ProcessModel,

    ProcessUnit,

    ProcessChannel,

    ProcessMetadata,

    ProcessEvaluation,

    ProcessCriterion
}
