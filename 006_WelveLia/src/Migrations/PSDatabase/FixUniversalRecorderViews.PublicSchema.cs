/*
 * Replaces two PostgreSQL views over the recorded navigator activity table by running raw SQL
 * through the migration builder. Up drops and re-creates an aggregated per-task view and a flat
 * per-event export view, and Down drops both, so neither view exists after a rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class FixUniversalRecorderViews : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each DROP VIEW IF EXISTS lets the following CREATE succeed whether or not the view
            // already exists. In the first view, rows are grouped per recording, host, user, task
            // name and label. The window functions first take MIN/MAX of "begin" per group and
            // then range over all groups of the same recording. So "overall_duration" is the span
            // between the earliest and the latest event start in that recording, repeated on every
            // group row. For example, groups starting at 10:00, 10:05 and 10:20 each get 20
            // minutes. This span ignores the durations of the events themselves, while "duration"
            // sums them within one group only. "task_type" is always an empty string, and ORDER BY
            // begin refers to the group's earliest start. The second view inner-joins events to
            // their recording, so events with no matching recording are left out. It keeps only
            // recordings whose activity_system is 'universalrecorder' and renames several
            // recording columns for export. The two observation case columns are always NULL.
            migrationBuilder.Sql(@"
                /* Re-create For performance analysis */
                DROP VIEW IF EXISTS public.""UniversalRecorderNavigatorActivityView"";
                CREATE VIEW
                    public.""UniversalRecorderNavigatorActivityView""
                    AS
                SELECT
                    ""recording_id"",
                    MAX(MAX(""begin"")) OVER (PARTITION BY ""recording_id"") - MIN(MIN(""begin"")) OVER (PARTITION BY ""recording_id"") AS ""overall_duration"",
                    SUM(""duration"") AS ""duration"",
                    MIN(""begin"") AS ""begin"",
                    ""hostname"",
                    ""username"",
                    ""task_name"",
                    ""task_label"",
                    '' AS ""task_type""
                FROM
                    public.""UniversalRecorderNavigatorActivityEntity""
                GROUP BY
                    ""recording_id"",
                    ""hostname"",
                    ""username"",
                    ""task_name"",
                    ""task_label""
                ORDER BY begin;
                

                /* Re-create view For raw log export */
                DROP VIEW IF EXISTS public.""UniversalRecorderNavigatorActivityEventView"";
                CREATE VIEW
                    public.""UniversalRecorderNavigatorActivityEventView""
                    AS
                SELECT
                    r.""id"" AS ""recording_id"",
                    r.""license_id"",
                    r.""machine_id"",
                    r.""user_id"",
                    r.""task_variant_id"",
                    r.""report_execute_id"",
                    r.""case_number"" AS ""trace_case_number"",
                    r.""subject_id"" AS ""trace_case_id"",
                    NULL AS ""observation_case_number"",
                    NULL AS ""observation_case_id"",
                    r.""recorder_id"",
                    r.""activity_system"",
                    r.""process_name"",
                    r.""process_path"",
                    r.""window_title"",
                    r.""date"",
                    r.""hostname"",
                    r.""username"" AS ""user_name"",
                    r.""domain"" AS ""user_domain"",
                    r.""guid"",
                    r.""domain_guid"",
                    r.""sid"",
                    r.""email"",
                    r.""task_id"",
                    r.""task_name"",
                    r.""program_title"",
                    r.""region"",
                    r.""language"",
                    r.""screen_resolution"",
                    r.""ip_addr"" AS ""ip_address"",
                    r.""mac_addr"" AS ""mac_address"",
                    r.""session_id"" AS ""machine_session_id"",
                    r.""visit_id"" AS ""website_session_id"",
                    r.""qgdatetime"" AS ""trace_recording_qg_datetime"",
                    r.""observation_recording_qg_datetime"",
                    r.""finish_reason"" AS ""trace_recording_finish_reason"",
                    r.""observation_finish_reason"" AS ""observation_recording_finish_reason"",
                    r.""document_label"" AS ""trace_case_document_label"",
                    r.""subject_label"" AS ""trace_case_subject_label"",
                    e.""raw_event"",
                    e.""task_label"",
                    e.""begin"",
                    e.""duration"",
                    e.""active_window_title"",
                    e.""method"",
                    e.""detail"",
                    e.""input_device"",
                    e.""xpath"",
                    e.""tag_name"",
                    e.""data"",
                    e.""domain"",
                    e.""url"",
                    e.""path"",
                    e.""id"" AS ""event_id""
                FROM
                    public.""UniversalRecorderNavigatorActivityEntity"" e
                    JOIN public.""UniversalRecorderNavigatorEntity"" r ON e.""recording_id"" = r.""id""
                WHERE
                    r.""activity_system"" = 'universalrecorder';
                ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the event export view first and then the aggregated view. IF EXISTS keeps
            // the rollback from failing if either view is already gone. Neither view is re-created
            // here, so both are absent after rolling back.
            migrationBuilder.Sql(@"

                /* Remove view For raw log export */
                DROP VIEW IF EXISTS public.""UniversalRecorderNavigatorActivityEventView"";

                /* Drop For performance analysis */
                DROP VIEW IF EXISTS public.""UniversalRecorderNavigatorActivityView"";

                    ");
        }
    }
}
