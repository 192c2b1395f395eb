/*
 * Maps the Tag entity for Entity Framework Core, with Id as key and Name, Address and OpcUaType as
 * non-nullable columns. Every enum-typed setting for the various protocols and data sources is
 * stored by its member name as text rather than by its number. EF Core calls Configure once while
 * it builds the model.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lab.Desktop.Database.Configuration;

public sealed class TagConfiguration : IEntityTypeConfiguration<Tag> {
	public void Configure(EntityTypeBuilder<Tag> builder) {
		builder.HasKey(c => c.Id);
		// IsRequired makes these columns non-nullable, so saving a tag whose Name or Address is
		// null fails.
		builder.Property(c => c.Name).IsRequired();
		builder.Property(c => c.Address).IsRequired();
		// HasConversion<string> writes the member's name, not its number. Reordering or
		// renumbering enum members is therefore harmless. Renaming a member leaves existing rows
		// holding text that no longer converts back.
		builder.Property(c => c.AccessType).HasConversion<string>();
		// OpcUaType is the only converted setting marked required. The other converted columns are
		// nullable or not according to their own CLR types.
		builder.Property(c => c.OpcUaType).HasConversion<string>().IsRequired();
		builder.Property(c => c.SignalKind).HasConversion<string>();
		builder.Property(c => c.LimitAction).HasConversion<string>();
		builder.Property(c => c.NaNAction).HasConversion<string>();
		builder.Property(c => c.ReadFailureAction).HasConversion<string>();
		builder.Property(c => c.ModbusEntity).HasConversion<string>();
		builder.Property(c => c.S7Target).HasConversion<string>();
		builder.Property(c => c.S7TextType).HasConversion<string>();
		builder.Property(c => c.BacnetObjectType).HasConversion<string>();
		builder.Property(c => c.GenericMode).HasConversion<string>();
		builder.Property(c => c.GenericFilter).HasConversion<string>();
		builder.Property(c => c.GenericExtraction).HasConversion<string>();
		builder.Property(c => c.DaqmxMeasurement).HasConversion<string>();
		builder.Property(c => c.DaqmxTerminal).HasConversion<string>();
		builder.Property(c => c.DaqmxThermocouple).HasConversion<string>();
		builder.Property(c => c.DaqmxCjcSource).HasConversion<string>();
		builder.Property(c => c.DaqmxShunt).HasConversion<string>();
		builder.Property(c => c.DaqmxEdge).HasConversion<string>();
		builder.Property(c => c.DaqmxCountDirection).HasConversion<string>();
		builder.Property(c => c.FileSource).HasConversion<string>();
		builder.Property(c => c.FileRow).HasConversion<string>();
		builder.Property(c => c.FileWriteMode).HasConversion<string>();
		builder.Property(c => c.DatabaseSource).HasConversion<string>();
		builder.Property(c => c.DatabaseRow).HasConversion<string>();
		builder.Property(c => c.DatabaseWriteMode).HasConversion<string>();
		// The live reading is runtime state of the connector, never stored.
		builder.Ignore(c => c.Reading);
	}
}
