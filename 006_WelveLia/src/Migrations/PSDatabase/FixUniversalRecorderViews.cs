/*
 * An Entity Framework Core migration for PSDatabaseContext whose Up runs one PostgreSQL DO block
 * that rebuilds two reporting views in the BusinessKit schema. First it rebuilds
 * GrayRecorderProcessViewNewArh, then it rebuilds process_view on top of it. Both are rebuilt only
 * when the first view already exists. Down is empty, so rolling this migration back leaves the
 * rebuilt views in place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20251120084920_FixUniversalRecorderViews")]
    public partial class FixUniversalRecorderViews : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        // If GrayRecorderProcessViewNewArh is absent, neither view is created. DROP … CASCADE also
        // removes dependent views such as process_view, which is why process_view must be
        // recreated after the base view. The inner joins drop any action whose process lacks a
        // recorder, log or project. Action duration is the epoch seconds between end and start, so
        // 10:00:00 to 10:00:45 gives 45. The LEFT JOIN keeps projects with no estimate row and
        // leaves their estimate columns null. With suppressTransaction false the block runs inside
        // the migration transaction, so a failed create also rolls back the drop.
        migrationBuilder.Sql(@"DO $$
BEGIN
    IF EXISTS (
        SELECT 1
        FROM information_schema.views
        WHERE table_schema = 'BusinessKit'
        AND   table_name = 'GrayRecorderProcessViewNewArh'
    ) THEN
        DROP VIEW ""BusinessKit"".""GrayRecorderProcessViewNewArh"" CASCADE;
        create or replace view ""BusinessKit"".""GrayRecorderProcessViewNewArh"" as
            SELECT trp.""Name"" AS ""Имя проекта"",
	            urp.""TaskRecorderProjectId"" AS ""ID проекта"",
                tr.""Id"" AS ""Код монитора"",
                tr.""Name"" AS ""Имя монитора"",
                tr.""Department"" AS ""Департамент"",
                urp.""Name"" AS ""Имя процесса"",
                urp.""DurationInSeconds"" AS ""Время процесса в сек"",
                urp.""Probability"" AS ""Вероятность"",
                urla.""EventsCount"" AS ""Кол-во событий в действиях"",
                EXTRACT(epoch FROM urla.""EndEventTime"" - urla.""StartEventTime"") AS ""Время действия (сек)"",
                url.""CreatedAt"" AS ""Дата записи"",
                url.""MarkedActionsCount"" AS ""Количество действий"",
                urla.""StartEventTime"" AS ""Начало записи"",
                urla.""EndEventTime"" AS ""Окончание записи"",
                urla.""Name"" AS ""Имя действия"",
                url.""LogDuration"" AS ""Время записи""
               FROM ""BusinessKit"".""UniversalRecorderLogActions"" urla
	            JOIN ""BusinessKit"".""UniversalRecorderProcesses"" urp ON urla.""UniversalRecorderProcessId"" = urp.""Id""
	            JOIN ""BusinessKit"".""TaskRecorders"" tr ON urp.""TaskRecorderId"" = tr.""Id""
	            JOIN ""BusinessKit"".""UniversalRecorderLogs"" url ON urp.""UniversalLogId"" = url.""Id""
	            JOIN ""BusinessKit"".""TaskRecorderProjects"" trp ON urp.""TaskRecorderProjectId"" = trp.""Id"";
            
        CREATE OR REPLACE VIEW ""BusinessKit"".process_view
            AS SELECT 
            grpv.""Имя проекта"",
            grpv.""ID проекта"",
            grpv.""Код монитора"",
            grpv.""Имя монитора"",
            grpv.""Департамент"",
            grpv.""Имя процесса"",
            grpv.""Время процесса в сек"",
            grpv.""Вероятность"",
            grpv.""Кол-во событий в действиях"",
            grpv.""Время действия (сек)"",
            grpv.""Дата записи"",
            grpv.""Количество действий"",
            grpv.""Начало записи"",
            grpv.""Окончание записи"",
            grpv.""Имя действия"",
            grpv.""Время записи"",
            pfev.""Название"",
            pfev.""Дата создания"",
            pfev.""ПШЕ после автоматизации"",
            pfev.""Сложность автоматизации"",
            pfev.""Категория сложности автоматизаци"",
            pfev.""Кол-во шагов"",
            pfev.""Кол-во условий""
            FROM ""BusinessKit"".""GrayRecorderProcessViewNewArh"" grpv
            LEFT JOIN ""BusinessKit"".""ProcessFteEstimateView"" pfev ON grpv.""ID проекта"" = pfev.""ID проекта"";
    END IF;
END $$;", suppressTransaction: false);
        }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}
