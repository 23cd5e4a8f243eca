/*
 * Adds reply-branching columns to the AI session tables in the BusinessKit schema, then backfills
 * existing data as one linear chain per session. Each remaining message points to the message
 * before it, and each session points at its newest message. Down drops all three columns without
 * restoring the data.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;
using System;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260930154737_AddAiConversationBranches")]
    public partial class AddAiConversationBranches : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable because sessions with no non-deleted messages are left without a leaf by
            // the backfill below.
            migrationBuilder.AddColumn<Guid>(
                name: "ActiveLeafMessageId",
                schema: "BusinessKit",
                table: "AiSessions",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ParentMessageId",
                schema: "BusinessKit",
                table: "AiSessionMessages",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RequestContextJson",
                schema: "BusinessKit",
                table: "AiSessionMessages",
                type: "text",
                nullable: true);

            // LAG gives each non-deleted message the Id of its predecessor within the same
            // session, ordered by CreatedOn with Id breaking ties. For A, B, C this sets B→A and
            // C→B, while A stays NULL. Deleted messages are left out of the CTE, so they keep a
            // NULL parent and the chain skips over them.
            migrationBuilder.Sql(@"WITH ordered AS (
    SELECT ""Id"",
           LAG(""Id"") OVER (PARTITION BY ""SessionId"" ORDER BY ""CreatedOn"", ""Id"") AS parent
    FROM ""BusinessKit"".""AiSessionMessages""
    WHERE ""DeletedOn"" IS NULL
)
UPDATE ""BusinessKit"".""AiSessionMessages"" AS message
SET ""ParentMessageId"" = ordered.parent
FROM ordered
WHERE message.""Id"" = ordered.""Id"";");
            // The correlated subquery takes the latest non-deleted message for each session; if a
            // session has none, the column is set to NULL.
            migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""AiSessions"" AS session
SET ""ActiveLeafMessageId"" = (
    SELECT message.""Id""
    FROM ""BusinessKit"".""AiSessionMessages"" AS message
    WHERE message.""SessionId"" = session.""Id"" AND message.""DeletedOn"" IS NULL
    ORDER BY message.""CreatedOn"" DESC, message.""Id"" DESC
    LIMIT 1
);");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards the backfilled links and any branch data written
            // since.
            migrationBuilder.DropColumn(
                name: "ActiveLeafMessageId",
                schema: "BusinessKit",
                table: "AiSessions");

            migrationBuilder.DropColumn(
                name: "ParentMessageId",
                schema: "BusinessKit",
                table: "AiSessionMessages");

            migrationBuilder.DropColumn(
                name: "RequestContextJson",
                schema: "BusinessKit",
                table: "AiSessionMessages");
        }
    }
}
