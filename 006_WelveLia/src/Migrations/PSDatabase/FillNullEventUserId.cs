/*
 * Backfills missing user ids on PostgreSQL event rows and then makes the Events user column
 * required. Up runs three ordered SQL updates: the admin pass, the any-user fallback, then the
 * conditional HotEvents pass. It ends with the column change. Down only relaxes the column again.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260408082821_FillNullEventUserId")]
    public partial class FillNullEventUserId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Picks one Admin-role user, the first by UserName, and writes their Id, cast to uuid,
            // into every Events row whose UserId is null.
            migrationBuilder.Sql(@"
                UPDATE ""EventStore"".""Events"" e
                SET ""UserId"" = sub.""AdminUserId""
                FROM (
                    SELECT u.""Id""::uuid AS ""AdminUserId""
                    FROM ""Identity"".""Users"" u
                    JOIN ""Identity"".""UserRoles"" ur ON u.""Id"" = ur.""UserId""
                    JOIN ""Identity"".""Roles"" r ON ur.""RoleId"" = r.""Id""
                    WHERE r.""Name"" = 'Admin'
                    ORDER BY u.""UserName""
                    LIMIT 1
                ) sub
                WHERE e.""UserId"" IS NULL;
            ");

            // Touches only rows still null after the admin pass, for example when no user holds
            // the Admin role. It then uses the first user by UserName regardless of role.
            migrationBuilder.Sql(@"
                UPDATE ""EventStore"".""Events"" e
                SET ""UserId"" = sub.""FallbackUserId""
                FROM (
                    SELECT u.""Id""::uuid AS ""FallbackUserId""
                    FROM ""Identity"".""Users"" u
                    ORDER BY u.""UserName""
                    LIMIT 1
                ) sub
                WHERE e.""UserId"" IS NULL;
            ");

            // The DO block lets PL/pgSQL check information_schema first, so the update runs only
            // if HotEvents exists and a plain UPDATE cannot fail on a missing table. This table
            // uses the snake_case user_id column and gets only the admin pass.
            migrationBuilder.Sql(@"
                DO $$
                BEGIN
                    IF EXISTS (
                        SELECT 1 FROM information_schema.tables
                        WHERE table_schema = 'EventStore' AND table_name = 'HotEvents'
                    ) THEN
                        UPDATE ""EventStore"".""HotEvents"" e
                        SET user_id = sub.""AdminUserId""
                        FROM (
                            SELECT u.""Id""::uuid AS ""AdminUserId""
                            FROM ""Identity"".""Users"" u
                            JOIN ""Identity"".""UserRoles"" ur ON u.""Id"" = ur.""UserId""
                            JOIN ""Identity"".""Roles"" r ON ur.""RoleId"" = r.""Id""
                            WHERE r.""Name"" = 'Admin'
                            ORDER BY u.""UserName""
                            LIMIT 1
                        ) sub
                        WHERE e.user_id IS NULL;
                    END IF;
                END $$;
            ");

            // Runs after the backfills, because PostgreSQL rejects NOT NULL on a column that still
            // holds nulls.
            migrationBuilder.AlterColumn<Guid>(
                name: "UserId",
                schema: "EventStore",
                table: "Events",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldNullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only makes the column nullable again; the user ids written by Up stay in place.
            migrationBuilder.AlterColumn<Guid>(
                name: "UserId",
                schema: "EventStore",
                table: "Events",
                nullable: true,
                oldClrType: typeof(Guid));
        }
    }
}
