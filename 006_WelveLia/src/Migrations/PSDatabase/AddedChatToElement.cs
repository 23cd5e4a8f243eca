/*
 * Entity Framework Core migration that adds a nullable Guid-list column, ToNodeIds, to the
 * BusinessKit Chats table and drops it on rollback.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20240117100915_AddedChatToElement")]
public partial class AddedChatToElement : Migration
{
    
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Being nullable, existing chat rows get null and need no default; uuid[] is a PostgreSQL
        // array column.
        migrationBuilder.AddColumn<List<Guid>>(
            name: "ToNodeIds",
            table: "Chats",
            type: "uuid[]",
            nullable: true,
            schema: "BusinessKit");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards every stored ToNodeIds value.
        migrationBuilder.DropColumn(
            name: "ToNodeIds",
            table: "Chats",
            schema: "BusinessKit");
    }
}
