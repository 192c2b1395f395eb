/*
 * Adds a nullable Guid column, LogicActionId, to ProcessActionCommands when the migration is
 * applied, and drops it again when the migration is reverted.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;


namespace Lab.Desktop.Database.Migrations
{
    [DbContext(typeof(ConfigDbContext))]
    [Migration("20261007212457_ProcessActionLogicCommand")]
    public partial class ProcessActionLogicCommand : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so rows already in the table get null and need no default;
            // the Guid is stored as TEXT.
            migrationBuilder.AddColumn<Guid>(
                name: "LogicActionId",
                table: "ProcessActionCommands",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses any values stored in it.
            migrationBuilder.DropColumn(
                name: "LogicActionId",
                table: "ProcessActionCommands");
        }
    }
}
