/*
 * Creates, in the PostgreSQL public schema, a standalone Project table and a set of gray-rule
 * tables: GrayRule, its workflow-schema exceptions, a GrayRuleIndicator table, five indicator
 * branch tables and the case steps, each branch table tied back to GrayRule. Up creates all tables
 * first, then an index on every foreign-key column, and only at the end adds the keys whose target
 * table is created later. GrayRule's keys require the public Process and ProcessTransition tables
 * to exist already, or its CreateTable fails. Down reverses this, dropping GrayRule's branch keys,
 * then the dependent tables, and GrayRule itself last.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class RefactoringGrayRulesToProjects : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Project has no foreign keys in either direction, so its place in the create and drop
            // order does not matter. GrayRule's nullable ProjectId column is not bound to it by
            // any key here, so the database does not check that a project Id exists. All has no
            // default, so every insert must supply it.
            migrationBuilder.CreateTable(
                name: "Project",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Description = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    All = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_Project", x => x.Id));

            // GrayRule is the hub every branch table points at, and it points back at four of
            // them. Its four IndicatorBranch*Id columns are nullable and get their keys only at
            // the end of Up. A rule can therefore be inserted with them null, its branch rows
            // inserted with GrayRuleId set to it, and the rule then updated to point at one of
            // those rows. Type and ResultCode are required integers with no default.
            migrationBuilder.CreateTable(
                name: "GrayRule",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Label = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    IsProcessExecution = table.Column<bool>(type: "boolean", nullable: false),
                    IsExceptTheProcess = table.Column<bool>(type: "boolean", nullable: false),
                    IsBlackout = table.Column<bool>(type: "boolean", nullable: false),
                    ReadOnly = table.Column<bool>(type: "boolean", nullable: false),
                    IsOverride = table.Column<bool>(type: "boolean", nullable: false),
                    IndicatorBranchCaseId = table.Column<Guid>(type: "uuid", nullable: true),
                    IndicatorBranchGrayWorkplaceId = table.Column<Guid>(type: "uuid", nullable: true),
                    IndicatorBranchActivityCategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    IndicatorBranchRosterTypeId = table.Column<Guid>(type: "uuid", nullable: true),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    ResultCode = table.Column<int>(type: "integer", nullable: false),
                    ProcessId = table.Column<Guid>(type: "uuid", nullable: true),
                    ProcessTransitionId = table.Column<Guid>(type: "uuid", nullable: true),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GrayRule", x => x.Id);
                    // With cascade, deleting a Process row deletes every GrayRule whose ProcessId
                    // names it. That delete then runs on into the branch and exception tables
                    // through their cascading GrayRuleId keys. ProcessId is nullable, so a rule
                    // need not name a process at all.
                    table.ForeignKey(
                        name: "FK_GrayRule_Process_ProcessId",
                        column: x => x.ProcessId,
                        principalSchema: "public",
                        principalTable: "Process",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascades the same way as the Process key above, starting from a deleted
                    // ProcessTransition row.
                    table.ForeignKey(
                        name: "FK_GrayRule_ProcessTransition_ProcessTransitionId",
                        column: x => x.ProcessTransitionId,
                        principalSchema: "public",
                        principalTable: "ProcessTransition",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row ties one process and a list of transition Ids to a GrayRule. ProcessId and
            // the array elements are plain uuids that no key checks. The '{}'::uuid[] default
            // means an insert that omits TransitionId stores an empty array instead of breaking
            // the not-null rule.
            migrationBuilder.CreateTable(
                name: "GrayRuleExceptWorkflowSchema",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GrayRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                    TransitionId = table.Column<List<Guid>>(type: "uuid[]", nullable: false, defaultValueSql: "'{}'::uuid[]")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GrayRuleExceptWorkflowSchema", x => x.Id);
                    // Deleting a GrayRule deletes its exception rows with it.
                    table.ForeignKey(
                        name: "FK_GrayRuleExceptWorkflowSchema_GrayRule_GrayRuleId",
                        column: x => x.GrayRuleId,
                        principalSchema: "public",
                        principalTable: "GrayRule",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // No key links this table to GrayRule or to any other table. Its Id need not match a
            // rule, and deleting a rule leaves these rows in place. IndicatorIds defaults to an
            // empty array in the same way as TransitionId above.
            migrationBuilder.CreateTable(
                name: "GrayRuleIndicator",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    IndicatorIds = table.Column<List<Guid>>(type: "uuid[]", nullable: false, defaultValueSql: "'{}'::uuid[]")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GrayRuleIndicator", x => x.Id);
                });

            // A step belongs to a rule through GrayRuleId and to a case through
            // IndicatorBranchCaseId. The case key is added at the end of Up because
            // IndicatorBranchCase is created after this table. IndicatorBranchProcessTransitionId
            // is required but no key checks it. No unique index covers StepOrder, so two steps of
            // one case may hold the same order value.
            migrationBuilder.CreateTable(
                name: "IndicatorBranchCaseStep",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    StepOrder = table.Column<int>(type: "integer", nullable: false),
                    IndicatorBranchCaseId = table.Column<Guid>(type: "uuid", nullable: false),
                    GrayRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    IndicatorBranchProcessTransitionId = table.Column<Guid>(type: "uuid", nullable: false),
                    ByGrayRuleId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IndicatorBranchCaseStep", x => x.Id);
                    // No delete action is given, so the key uses NO ACTION. A GrayRule named here
                    // in ByGrayRuleId cannot be deleted unless the same delete also removes the
                    // step, for example through the step's own cascading GrayRuleId. ByGrayRuleId
                    // is nullable, so a step need not name such a rule.
                    table.ForeignKey(
                        name: "FK_IndicatorBranchCaseStep_GrayRule_ByGrayRuleId",
                        column: x => x.ByGrayRuleId,
                        principalSchema: "public",
                        principalTable: "GrayRule",
                        principalColumn: "Id");
                    // Deleting the owning GrayRule deletes its steps.
                    table.ForeignKey(
                        name: "FK_IndicatorBranchCaseStep_GrayRule_GrayRuleId",
                        column: x => x.GrayRuleId,
                        principalSchema: "public",
                        principalTable: "GrayRule",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // CasesCountGreaterThan defaults to 0, so an insert that omits it stores 0.
            // CasesCount, CasesCountGreaterThanType and CaseStatus have no default and must be
            // supplied. ProcessTimeStart and ProcessTimeEnd may each be null, and nothing requires
            // the start to be at or before the end.
            migrationBuilder.CreateTable(
                name: "IndicatorBranchCase",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CasesCount = table.Column<int>(type: "integer", nullable: false),
                    CasesCountGreaterThanType = table.Column<int>(type: "integer", nullable: false),
                    CaseStatus = table.Column<int>(type: "integer", nullable: false),
                    Excluding = table.Column<bool>(type: "boolean", nullable: false),
                    GrayRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProcessTimeStart = table.Column<int>(type: "integer", nullable: true),
                    ProcessTimeEnd = table.Column<int>(type: "integer", nullable: true),
                    CasesCountGreaterThan = table.Column<int>(type: "integer", nullable: false, defaultValue: 0),
                    ByGrayRuleId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IndicatorBranchCase", x => x.Id);
                    // NO ACTION as for the step table: a rule referenced here through ByGrayRuleId
                    // can be deleted only if these rows go in the same delete.
                    table.ForeignKey(
                        name: "FK_IndicatorBranchCase_GrayRule_ByGrayRuleId",
                        column: x => x.ByGrayRuleId,
                        principalSchema: "public",
                        principalTable: "GrayRule",
                        principalColumn: "Id");
                    // Deleting the owning GrayRule deletes its cases. Through the key added at the
                    // end of Up, each deleted case also deletes its steps.
                    table.ForeignKey(
                        name: "FK_IndicatorBranchCase_GrayRule_GrayRuleId",
                        column: x => x.GrayRuleId,
                        principalSchema: "public",
                        principalTable: "GrayRule",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unlike the case and activity-category tables, ByGrayRuleId here is not nullable.
            // Every row must therefore name an existing GrayRule in both ByGrayRuleId and
            // GrayRuleId. WorkplaceId and WorkplaceRoleId are required uuids that no key checks.
            migrationBuilder.CreateTable(
                name: "IndicatorBranchGrayWorkplace",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ByGrayRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    WorkplaceId = table.Column<Guid>(type: "uuid", nullable: false),
                    GrayRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    Having = table.Column<bool>(type: "boolean", nullable: false),
                    WorkplaceRoleId = table.Column<Guid>(type: "uuid", nullable: false),
                    CheckMode = table.Column<int>(type: "integer", nullable: false),
                    IncludedInTheTimesheet = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IndicatorBranchGrayWorkplace", x => x.Id);
                    // Because ByGrayRuleId is required and uses NO ACTION, a rule named here can
                    // be deleted only together with the rows that name it. The column cannot be
                    // cleared to null instead.
                    table.ForeignKey(
                        name: "FK_IndicatorBranchGrayWorkplace_GrayRule_ByGrayRuleId",
                        column: x => x.ByGrayRuleId,
                        principalSchema: "public",
                        principalTable: "GrayRule",
                        principalColumn: "Id");
                    // Deleting the owning GrayRule deletes its workplace branch rows.
                    table.ForeignKey(
                        name: "FK_IndicatorBranchGrayWorkplace_GrayRule_GrayRuleId",
                        column: x => x.GrayRuleId,
                        principalSchema: "public",
                        principalTable: "GrayRule",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PeriodDurationFrom and PeriodDurationTo form an optional range that no check orders.
            // ByGrayRuleId is nullable here, and WorkplaceActivityCategoryId is a required uuid
            // that no key checks.
            migrationBuilder.CreateTable(
                name: "IndicatorBranchActivityCategory",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GrayRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    Having = table.Column<bool>(type: "boolean", nullable: false),
                    WorkplaceActivityCategoryId = table.Column<Guid>(type: "uuid", nullable: false),
                    CheckMode = table.Column<int>(type: "integer", nullable: false),
                    IncludedInTheTimesheet = table.Column<bool>(type: "boolean", nullable: false),
                    PeriodDurationFrom = table.Column<int>(type: "integer", nullable: true),
                    PeriodDurationTo = table.Column<int>(type: "integer", nullable: true),
                    ByGrayRuleId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IndicatorBranchActivityCategory", x => x.Id);
                    // NO ACTION as for the other ByGrayRuleId keys.
                    table.ForeignKey(
                        name: "FK_IndicatorBranchActivityCategory_GrayRule_ByGrayRuleId",
                        column: x => x.ByGrayRuleId,
                        principalSchema: "public",
                        principalTable: "GrayRule",
                        principalColumn: "Id");
                    // Deleting the owning GrayRule deletes its activity-category rows.
                    table.ForeignKey(
                        name: "FK_IndicatorBranchActivityCategory_GrayRule_GrayRuleId",
                        column: x => x.GrayRuleId,
                        principalSchema: "public",
                        principalTable: "GrayRule",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // GrayRule has no column pointing at this table, unlike the other four branch tables.
            // Rows are reached only through their own GrayRuleId. ProcessId and
            // ProcessTransitionId have no keys, so deleting a Process removes these rows only when
            // it cascades through their GrayRule.
            migrationBuilder.CreateTable(
                name: "IndicatorBranchProcessTransition",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProcessTransitionId = table.Column<Guid>(type: "uuid", nullable: false),
                    GrayRuleId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IndicatorBranchProcessTransition", x => x.Id);
                    // Deleting the owning GrayRule deletes these rows.
                    table.ForeignKey(
                        name: "FK_IndicatorBranchProcessTransition_GrayRule_GrayRuleId",
                        column: x => x.GrayRuleId,
                        principalSchema: "public",
                        principalTable: "GrayRule",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ByGrayRuleId is required here, as in the workplace table, while RosterTypeId may be
            // null and is checked by no key.
            migrationBuilder.CreateTable(
                name: "IndicatorBranchRosterType",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ByGrayRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    RosterTypeId = table.Column<Guid>(type: "uuid", nullable: true),
                    GrayRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    IncludedInTheTimesheet = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IndicatorBranchRosterType", x => x.Id);
                    // Required and NO ACTION, so the referenced rule can be deleted only together
                    // with these rows.
                    table.ForeignKey(
                        name: "FK_IndicatorBranchRosterType_GrayRule_ByGrayRuleId",
                        column: x => x.ByGrayRuleId,
                        principalSchema: "public",
                        principalTable: "GrayRule",
                        principalColumn: "Id");
                    // Deleting the owning GrayRule deletes its roster-type rows.
                    table.ForeignKey(
                        name: "FK_IndicatorBranchRosterType_GrayRule_GrayRuleId",
                        column: x => x.GrayRuleId,
                        principalSchema: "public",
                        principalTable: "GrayRule",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL does not index referencing columns by itself. These indexes serve the key
            // checks and cascades. For example, deleting a GrayRule finds the matching rows in
            // each branch table through that table's GrayRuleId index.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRule_IndicatorBranchActivityCategoryId",
                schema: "public",
                table: "GrayRule",
                column: "IndicatorBranchActivityCategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_GrayRule_IndicatorBranchCaseId",
                schema: "public",
                table: "GrayRule",
                column: "IndicatorBranchCaseId");

            migrationBuilder.CreateIndex(
                name: "IX_GrayRule_IndicatorBranchGrayWorkplaceId",
                schema: "public",
                table: "GrayRule",
                column: "IndicatorBranchGrayWorkplaceId");

            migrationBuilder.CreateIndex(
                name: "IX_GrayRule_IndicatorBranchRosterTypeId",
                schema: "public",
                table: "GrayRule",
                column: "IndicatorBranchRosterTypeId");

            // Lets the cascade from a deleted Process find the rules that name it without scanning
            // GrayRule.
            migrationBuilder.CreateIndex(
                name: "IX_GrayRule_ProcessId",
                schema: "public",
                table: "GrayRule",
                column: "ProcessId");

            migrationBuilder.CreateIndex(
                name: "IX_GrayRule_ProcessTransitionId",
                schema: "public",
                table: "GrayRule",
                column: "ProcessTransitionId");

            migrationBuilder.CreateIndex(
                name: "IX_GrayRuleExceptWorkflowSchema_GrayRuleId",
                schema: "public",
                table: "GrayRuleExceptWorkflowSchema",
                column: "GrayRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_IndicatorBranchActivityCategory_ByGrayRuleId",
                schema: "public",
                table: "IndicatorBranchActivityCategory",
                column: "ByGrayRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_IndicatorBranchActivityCategory_GrayRuleId",
                schema: "public",
                table: "IndicatorBranchActivityCategory",
                column: "GrayRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_IndicatorBranchCase_ByGrayRuleId",
                schema: "public",
                table: "IndicatorBranchCase",
                column: "ByGrayRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_IndicatorBranchCase_GrayRuleId",
                schema: "public",
                table: "IndicatorBranchCase",
                column: "GrayRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_IndicatorBranchCaseStep_ByGrayRuleId",
                schema: "public",
                table: "IndicatorBranchCaseStep",
                column: "ByGrayRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_IndicatorBranchCaseStep_GrayRuleId",
                schema: "public",
                table: "IndicatorBranchCaseStep",
                column: "GrayRuleId");

            // Created before the key it serves, which is added only at the end of Up.
            migrationBuilder.CreateIndex(
                name: "IX_IndicatorBranchCaseStep_IndicatorBranchCaseId",
                schema: "public",
                table: "IndicatorBranchCaseStep",
                column: "IndicatorBranchCaseId");

            migrationBuilder.CreateIndex(
                name: "IX_IndicatorBranchGrayWorkplace_ByGrayRuleId",
                schema: "public",
                table: "IndicatorBranchGrayWorkplace",
                column: "ByGrayRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_IndicatorBranchGrayWorkplace_GrayRuleId",
                schema: "public",
                table: "IndicatorBranchGrayWorkplace",
                column: "GrayRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_IndicatorBranchProcessTransition_GrayRuleId",
                schema: "public",
                table: "IndicatorBranchProcessTransition",
                column: "GrayRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_IndicatorBranchRosterType_ByGrayRuleId",
                schema: "public",
                table: "IndicatorBranchRosterType",
                column: "ByGrayRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_IndicatorBranchRosterType_GrayRuleId",
                schema: "public",
                table: "IndicatorBranchRosterType",
                column: "GrayRuleId");

            // GrayRule and the four indicator branch tables point at each other, and a step's
            // case is created after the step, so these keys are added once both tables exist.
            // The full name,
            // FK_GrayRule_IndicatorBranchActivityCategory_IndicatorBranchActivityCategoryId,
            // is 77 characters. PostgreSQL allows only 63, so the name is shortened and
            // marked with "~". Any later migration that drops or renames this key must use
            // the shortened name exactly as written here.
            migrationBuilder.AddForeignKey(
                name: "FK_GrayRule_IndicatorBranchActivityCategory_IndicatorBranchAc~",
                schema: "public",
                table: "GrayRule",
                column: "IndicatorBranchActivityCategoryId",
                principalSchema: "public",
                principalTable: "IndicatorBranchActivityCategory",
                principalColumn: "Id");

            // This name is 53 characters, under PostgreSQL's limit, so it is kept in full. With no
            // delete action, deleting an IndicatorBranchCase row that a GrayRule points to fails.
            // The rule's IndicatorBranchCaseId must be cleared first, or the rule removed in the
            // same delete.
            migrationBuilder.AddForeignKey(
                name: "FK_GrayRule_IndicatorBranchCase_IndicatorBranchCaseId",
                schema: "public",
                table: "GrayRule",
                column: "IndicatorBranchCaseId",
                principalSchema: "public",
                principalTable: "IndicatorBranchCase",
                principalColumn: "Id");

            // Truncated with "~" for the same length reason as the activity-category key. Down
            // drops it by this exact text.
            migrationBuilder.AddForeignKey(
                name: "FK_GrayRule_IndicatorBranchGrayWorkplace_IndicatorBranchGrayWo~",
                schema: "public",
                table: "GrayRule",
                column: "IndicatorBranchGrayWorkplaceId",
                principalSchema: "public",
                principalTable: "IndicatorBranchGrayWorkplace",
                principalColumn: "Id");

            // Truncated in the same way. With no delete action, a roster-type row that a rule
            // points to cannot be deleted while that pointer stays.
            migrationBuilder.AddForeignKey(
                name: "FK_GrayRule_IndicatorBranchRosterType_IndicatorBranchRosterTyp~",
                schema: "public",
                table: "GrayRule",
                column: "IndicatorBranchRosterTypeId",
                principalSchema: "public",
                principalTable: "IndicatorBranchRosterType",
                principalColumn: "Id");

            // Added last because the step table was created before IndicatorBranchCase existed. It
            // cascades, so deleting a case deletes its steps. Down never drops this key by name;
            // it disappears when the step table is dropped.
            migrationBuilder.AddForeignKey(
                name: "FK_IndicatorBranchCaseStep_IndicatorBranchCase_IndicatorBranch~",
                schema: "public",
                table: "IndicatorBranchCaseStep",
                column: "IndicatorBranchCaseId",
                principalSchema: "public",
                principalTable: "IndicatorBranchCase",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback drops every table this migration created, including Project, and all rows
            // in them are lost. GrayRule's keys to the branch tables go first, and GrayRule last,
            // as the branch tables and the workflow-schema exceptions point at it.
            migrationBuilder.DropForeignKey(
                name: "FK_GrayRule_IndicatorBranchActivityCategory_IndicatorBranchAc~",
                schema: "public",
                table: "GrayRule");

            // Each name must match the one used in Up character for character, or DropForeignKey
            // fails.
            migrationBuilder.DropForeignKey(
                name: "FK_GrayRule_IndicatorBranchCase_IndicatorBranchCaseId",
                schema: "public",
                table: "GrayRule");

            migrationBuilder.DropForeignKey(
                name: "FK_GrayRule_IndicatorBranchGrayWorkplace_IndicatorBranchGrayWo~",
                schema: "public",
                table: "GrayRule");

            migrationBuilder.DropForeignKey(
                name: "FK_GrayRule_IndicatorBranchRosterType_IndicatorBranchRosterTyp~",
                schema: "public",
                table: "GrayRule");

            // Dropping a table also removes the keys it holds, so this table's key to GrayRule
            // needs no separate drop.
            migrationBuilder.DropTable(
                name: "GrayRuleExceptWorkflowSchema",
                schema: "public");

            // GrayRuleIndicator has no keys, so its drop position does not matter.
            migrationBuilder.DropTable(
                name: "GrayRuleIndicator",
                schema: "public");

            // Removes the activity-category table together with its two keys to GrayRule.
            // GrayRule's key to this table was already dropped above.
            migrationBuilder.DropTable(
                name: "IndicatorBranchActivityCategory",
                schema: "public");

            // The step table must go before IndicatorBranchCase. Its key to that table would
            // otherwise make PostgreSQL refuse to drop the case table.
            migrationBuilder.DropTable(
                name: "IndicatorBranchCaseStep",
                schema: "public");

            // Removes the workplace table and its two keys to GrayRule.
            migrationBuilder.DropTable(
                name: "IndicatorBranchGrayWorkplace",
                schema: "public");

            migrationBuilder.DropTable(
                name: "IndicatorBranchProcessTransition",
                schema: "public");

            // Removes the roster-type table and its two keys to GrayRule.
            migrationBuilder.DropTable(
                name: "IndicatorBranchRosterType",
                schema: "public");

            // Project has no keys, so dropping it here has no effect on the other drops.
            migrationBuilder.DropTable(
                name: "Project",
                schema: "public");

            // Dropped only now, once the steps that referenced it and GrayRule's key to it are
            // gone.
            migrationBuilder.DropTable(
                name: "IndicatorBranchCase",
                schema: "public");

            // GrayRule's own keys to Process and ProcessTransition go with it, and those two
            // tables are left in place.
            migrationBuilder.DropTable(
                name: "GrayRule",
                schema: "public");
        }
    }
}
