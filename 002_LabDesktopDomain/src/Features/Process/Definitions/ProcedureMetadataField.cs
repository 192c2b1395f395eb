/*
 * Links a procedure to a metadata field by both ids; `Procedure.OrderedMetadataFields` reads these
 * links.
 */
namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class ProcedureMetadataField
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProcedureId { get; set; }
    public Procedure? Procedure { get; set; }
    public Guid MetadataFieldId { get; set; }
    public MetadataField? MetadataField { get; set; }
}
