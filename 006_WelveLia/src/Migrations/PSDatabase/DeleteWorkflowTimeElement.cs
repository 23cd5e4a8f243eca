/*
 * Deletes, with raw SQL, every workflow node whose type is 'time', together with its connectors
 * and connector info, and the 'time' notation element with its node templates. Down is empty, so
 * reverting this migration makes no database change.
 */
namespace WelveLia.Migrations.PSDatabase;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20240625092220_DeleteWorkflowTimeElement")]
public partial class DeleteWorkflowTimeElement : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The statement order matters: connectors are found through ConnectorInfo and Nodes, and
        // templates through NotationElements, so each table is cleared only after the deletes
        // whose subqueries still read it.
        migrationBuilder.Sql(@"    DELETE FROM ""BusinessKit"".""Connectors"" c 
    WHERE c.""Id"" IN (
        SELECT ci.""ConnectorId"" FROM ""BusinessKit"".""ConnectorInfo"" ci
        WHERE ci.""NodeId"" IN (
            SELECT n.""Id"" FROM ""BusinessKit"".""Nodes"" n WHERE n.""Type"" = 'time'
        )
    );

    DELETE FROM ""BusinessKit"".""ConnectorInfo"" ci
    WHERE ci.""NodeId"" IN (SELECT n.""Id"" FROM ""BusinessKit"".""Nodes"" n WHERE n.""Type"" = 'time');

    DELETE FROM ""BusinessKit"".""Nodes"" n
    WHERE n.""Type"" = 'time';

    DELETE FROM ""BusinessKit"".""NodeTemplates"" nt
    WHERE nt.""NotationElementId"" IN (SELECT ne.""Id"" FROM ""BusinessKit"".""NotationElements"" ne WHERE ne.""Name"" = 'time');

    DELETE FROM ""BusinessKit"".""NotationElements"" ne
    WHERE ne.""Name"" = 'time';");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
