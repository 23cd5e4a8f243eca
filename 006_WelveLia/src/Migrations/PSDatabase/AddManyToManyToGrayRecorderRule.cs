using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;
using System;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250303210437_AddManyToManyToGrayRecorderRule")]
    public partial class AddManyToManyToGrayRecorderRule : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 1. Criar a nova tabela de junção (many‑to‑many entre GrayRecorderRule e TaskRecorder)
            migrationBuilder.CreateTable(
                name: "GrayRecorderRuleTaskRecorder",
                schema: "BusinessKit",
                columns: table => new
                {
                    GrayRecorderRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    RecordersId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows each rule–recorder pair only once. The copy in step
                    // 2 cannot break it, because each TaskRecorders row gives exactly one pair.
                    // Since the key leads with GrayRecorderRuleId, it also serves lookups by rule,
                    // while the separate index serves lookups by recorder. A recorder may now
                    // belong to several rules, but on rollback only one of those rules comes back
                    // per recorder, because TaskRecorders holds a single rule id.
                    table.PrimaryKey("PK_GrayRecorderRuleTaskRecorder",
                        x => new { x.GrayRecorderRuleId, x.RecordersId });
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorder_GrayRecorderRules_GrayRecorder~",
                        column: x => x.GrayRecorderRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "GrayRecorderRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_GrayRecorderRuleTaskRecorder_TaskRecorders_RecordersId",
                        column: x => x.RecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // 2. Migrar os dados existentes da tabela TaskRecorders para a tabela de junção.
            migrationBuilder.Sql(@"
                INSERT INTO ""BusinessKit"".""GrayRecorderRuleTaskRecorder"" (""GrayRecorderRuleId"", ""RecordersId"")
                SELECT ""GrayRecorderRuleId"", ""Id""
                FROM ""BusinessKit"".""TaskRecorders""
                WHERE ""GrayRecorderRuleId"" IS NOT NULL;
            ");

            // 3. Criar o índice na nova tabela e ajustar os relacionamentos.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRecorderRuleTaskRecorder_RecordersId",
                schema: "BusinessKit",
                table: "GrayRecorderRuleTaskRecorder",
                column: "RecordersId");

            // This drop must stay after step 2. The INSERT reads GrayRecorderRuleId from
            // TaskRecorders, so removing the column earlier would lose every existing link. The
            // constraint and its index are dropped before the column they depend on.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorders_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders");

            // Filtering recorders by rule now goes through the join table's primary key, so this
            // index is no longer needed.
            migrationBuilder.DropIndex(
                name: "IX_TaskRecorders_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders");

            // 4. Por fim, remover a coluna que fazia a relação 1:N.
            migrationBuilder.DropColumn(
                name: "GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // 1. Recria a coluna na tabela TaskRecorders.
            migrationBuilder.AddColumn<Guid>(
                name: "GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                type: "uuid",
                nullable: true);

            // 2. Restaura os dados da tabela de junção de volta para TaskRecorders.
            // (O comando abaixo toma, para cada registro da junção, o id da regra e atribui à coluna GrayRecorderRuleId de TaskRecorders.)
            // Atenção: Esse mapeamento só faz sentido se cada registro de GrayRecorderRuleTaskRecorder
            // tiver um RecordersId que corresponda a um registro em TaskRecorders.
            migrationBuilder.Sql(@"
                UPDATE ""BusinessKit"".""TaskRecorders"" tr
                SET ""GrayRecorderRuleId"" = grtr.""GrayRecorderRuleId""
                FROM ""BusinessKit"".""GrayRecorderRuleTaskRecorder"" grtr
                WHERE tr.""Id"" = grtr.""RecordersId"";
            ");

            // 3. Para reverter a operação, removemos a tabela de junção e recriamos o índice e a chave estrangeira.
            migrationBuilder.DropTable(
                name: "GrayRecorderRuleTaskRecorder",
                schema: "BusinessKit");

            // Recria o índice na coluna GrayRecorderRuleId da tabela TaskRecorders.
            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorders_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                column: "GrayRecorderRuleId");

            // Recria a chave estrangeira que referenciava a tabela GrayRecorderRules.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorders_GrayRecorderRules_GrayRecorderRuleId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                column: "GrayRecorderRuleId",
                principalSchema: "BusinessKit",
                principalTable: "GrayRecorderRules",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }
    }
}
