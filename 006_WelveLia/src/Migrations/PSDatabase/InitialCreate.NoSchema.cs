/*
 * Builds the application's whole PostgreSQL schema in one EF Core migration. Up creates every
 * table with its columns, keys, foreign keys and indexes, seeds lookup and default rows, and ends
 * with raw SQL that adds sample Processes rows. Down drops the tables again. Most tables stand
 * alone: columns such as CompanyId, UserId or FolderId are plain integers with no foreign key, so
 * the database never checks them. A smaller cluster around Processes, Reports, Folders, Comments
 * and Logbooks is tied by foreign keys, most of them cascading. Operations run in the order they
 * are added, so a table must exist before any constraint, index or insert that names it, and Down
 * drops each referencing table before the table it points at.
 */
using System;

using Microsoft.EntityFrameworkCore.Migrations;

using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
public partial class InitialCreate : Migration
{
    /// <summary>
    /// EF Core calls Up when this migration is applied. Each call on migrationBuilder only records
    /// an operation; the provider then turns the list into SQL and runs it in the same order. A
    /// reordering that moves a CreateTable after a ForeignKey, CreateIndex or InsertData that names
    /// it makes that later statement fail. By default EF Core runs a migration's commands in one
    /// transaction, so a failure partway rolls back every table created before it.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every Id column in this file passes "integer" as the first, positional argument, which
        // is the store type, and gives no name, so the column takes the anonymous member's name,
        // Id. The IdentityByDefaultColumn annotation makes PostgreSQL create it as GENERATED BY
        // DEFAULT AS IDENTITY. The database fills it when an insert leaves it out, but still
        // accepts an explicit value, which is what the InsertData seeds at the end rely on.
        // CompanyId here is a nullable plain integer, not a foreign key.
        migrationBuilder.CreateTable(
            name: "AccessGroups",
            columns: table => new
            {
                Id          = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Name        = table.Column<string>(name: "Name", type: "text", nullable: true),
                Description = table.Column<string>(name: "Description", type: "text", nullable: true),
                CompanyId   = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_AccessGroups", x => x.Id));

        // Name, Level and NameCode are all NOT NULL, so every row needs all three. The seed near
        // the end of Up fills five rows in which Level runs from 0 for Owner to 4 for Reader and
        // each Id equals Level + 1. For example, Editor has Id 3 and Level 2. Acls.AccessLevelId
        // and Invite.AccessLevel are plain integers, so the database does not check them against
        // these rows.
        migrationBuilder.CreateTable(
            name: "AccessLevels",
            columns: table => new
            {
                Id       = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Name     = table.Column<string>(name: "Name", type: "text", nullable: false),
                Level    = table.Column<int>(name: "Level", type: "integer", nullable: false),
                NameCode = table.Column<string>(name: "NameCode", type: "text", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_AccessLevels", x => x.Id));

        // Holds Name and Value pairs as nullable text. No unique index on Name exists, so the
        // database accepts two rows with the same Name, and also rows where either part is null.
        // No seed rows are added, so the table starts empty.
        migrationBuilder.CreateTable(
            name: "AccountProperties",
            columns: table => new
            {
                Id    = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Name  = table.Column<string>(name: "Name", type: "text", nullable: true),
                Value = table.Column<string>(name: "Value", type: "text", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_AccountProperties", x => x.Id));

        // Each row joins a required FolderId and AccessLevelId to a nullable UserId and a nullable
        // AccessGroupsId. Nothing in the schema requires exactly one of those two to be set, so a
        // row with both null or both filled is accepted. CreateDate and ChangeDate are timestamp
        // with time zone, unlike the date columns in most other tables, so they keep the time of
        // day as well as the day.
        migrationBuilder.CreateTable(
            name: "Acls",
            columns: table => new
            {
                Id             = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                FolderId       = table.Column<int>(name: "FolderId", type: "integer", nullable: false),
                AccessLevelId  = table.Column<int>(name: "AccessLevelId", type: "integer", nullable: false),
                UserId         = table.Column<int>(name: "UserId", type: "integer", nullable: true),
                AccessGroupsId = table.Column<int>(name: "AccessGroupsId", type: "integer", nullable: true),
                CreateDate     = table.Column<DateTimeOffset>(name: "CreateDate", type: "timestamp with time zone", nullable: false),
                ChangeDate     = table.Column<DateTimeOffset>(name: "ChangeDate", type: "timestamp with time zone", nullable: false),
                AccessGroup    = table.Column<string>(name: "AccessGroup", type: "text", nullable: true),
                CompanyId      = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_Acls", x => x.Id));

        // AccountId is text here, while the user columns in most other tables are integers, so
        // values written to it are not compared with Users.Id as numbers. Date is a PostgreSQL
        // date: only the day of the DateTime passed in is stored, and the time of day is dropped
        // on write.
        migrationBuilder.CreateTable(
            name: "AdminLogs",
            columns: table => new
            {
                Id          = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                AccountId   = table.Column<string>(name: "AccountId", type: "text", nullable: true),
                Operation   = table.Column<string>(name: "Operation", type: "text", nullable: true),
                Description = table.Column<string>(name: "Description", type: "text", nullable: true),
                Date        = table.Column<DateTime>(name: "Date", type: "date", nullable: false),
                Role        = table.Column<string>(name: "Role", type: "text", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_AdminLogs", x => x.Id));

        // The key is named AIGrantConfigurationsId instead of Id, so the PrimaryKey lambda below
        // must select that member. Each provider has a required boolean Access… flag plus nullable
        // key and model (or URL) text columns. A row with a flag set can therefore still have no
        // key stored. ProxyServerURL is one value shared by all providers. RoleAccessSettings has
        // an AIGrantConfigurationId column, but no foreign key ties it to this table.
        migrationBuilder.CreateTable(
            name: "AIGrantConfigurations",
            columns: table => new
            {
                AIGrantConfigurationsId = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                CompanyId               = table.Column<int>(name: "CompanyId", type: "integer", nullable: true),
                AccessOpenAI            = table.Column<bool>(name: "AccessOpenAI", type: "boolean", nullable: false),
                OpenAIKey               = table.Column<string>(name: "OpenAIKey", type: "text", nullable: true),
                OpenAIModel             = table.Column<string>(name: "OpenAIModel", type: "text", nullable: true),
                AccessLangServer        = table.Column<bool>(name: "AccessLangServer", type: "boolean", nullable: false),
                LangServerKey           = table.Column<string>(name: "LangServerKey", type: "text", nullable: true),
                LangServerModel         = table.Column<string>(name: "LangServerModel", type: "text", nullable: true),
                AccessLMStudioAI        = table.Column<bool>(name: "AccessLMStudioAI", type: "boolean", nullable: false),
                LMStudioURL             = table.Column<string>(name: "LMStudioURL", type: "text", nullable: true),
                LMStudioModel           = table.Column<string>(name: "LMStudioModel", type: "text", nullable: true),
                AccessGroq              = table.Column<bool>(name: "AccessGroq", type: "boolean", nullable: false),
                GroqKey                 = table.Column<string>(name: "GroqKey", type: "text", nullable: true),
                GroqModel               = table.Column<string>(name: "GroqModel", type: "text", nullable: true),
                AccessOpenRouter        = table.Column<bool>(name: "AccessOpenRouter", type: "boolean", nullable: false),
                OpenRouterKey           = table.Column<string>(name: "OpenRouterKey", type: "text", nullable: true),
                OpenRouterModel         = table.Column<string>(name: "OpenRouterModel", type: "text", nullable: true),
                ProxyServerURL          = table.Column<string>(name: "ProxyServerURL", type: "text", nullable: true),
                AccessMistralAI         = table.Column<bool>(name: "AccessMistralAI", type: "boolean", nullable: false),
                MistralAIKey            = table.Column<string>(name: "MistralAIKey", type: "text", nullable: true),
                MistralAIModel          = table.Column<string>(name: "MistralAIModel", type: "text", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_AIGrantConfigurations", x => x.AIGrantConfigurationsId));

        // A wide settings table in which every boolean, the two integers and CostForAnalysis are
        // NOT NULL. Every text column is nullable except one, the API key column declared
        // nullable: false, so any insert must supply that key even when the other strings stay
        // null. CostForAnalysis is decimal(18,3), with up to 15 digits before the point and 3
        // after, so 12.34567 is stored as 12.346. No seed row is inserted here, so the table
        // starts empty.
        migrationBuilder.CreateTable(
            name: "AppSetting",
            columns: table => new
            {
                Id                                 = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                RegistrationIsOpen                 = table.Column<bool>(name: "RegistrationIsOpen", type: "boolean", nullable: false),
                AllowAnalytics                     = table.Column<bool>(name: "AllowAnalytics", type: "boolean", nullable: false),
                AllowErrorsLog                     = table.Column<bool>(name: "AllowErrorsLog", type: "boolean", nullable: false),
                SMTPServer                         = table.Column<string>(name: "SMTPServer", type: "text", nullable: true),
                SMTPPort                           = table.Column<int>(name: "SMTPPort", type: "integer", nullable: false),
                SMTPAccount                        = table.Column<string>(name: "SMTPAccount", type: "text", nullable: true),
                SMTPPassword                       = table.Column<string>(name: "SMTPPassword", type: "text", nullable: true),
                SMTPAddress                        = table.Column<string>(name: "SMTPAddress", type: "text", nullable: true),
                MailgunApiKey                      = table.Column<string>(name: "MailgunApiKey", type: "text", nullable: false),
                MailgunDomain                      = table.Column<string>(name: "MailgunDomain", type: "text", nullable: true),
                Hangfire_ComputeOriginalityOptions = table.Column<string>(name: "Hangfire_ComputeOriginalityOptions", type: "text", nullable: true),
                Hangfire_StatisticCalcOptions      = table.Column<string>(name: "Hangfire_StatisticCalcOptions", type: "text", nullable: true),
                Hangfire_AddImageToFtpOptions      = table.Column<string>(name: "Hangfire_AddImageToFtpOptions", type: "text", nullable: true),
                CostForAnalysis                    = table.Column<decimal>(name: "CostForAnalysis", type: "decimal(18,3)", nullable: false),
                Point1_4_ChangeFormat              = table.Column<bool>(name: "Point1_4_ChangeFormat", type: "boolean", nullable: false),
                Hangfire_DeleteImportFiles         = table.Column<string>(name: "Hangfire_DeleteImportFiles", type: "text", nullable: true),
                Hangfire_ClearCurrentProcs         = table.Column<string>(name: "Hangfire_ClearCurrentProcs", type: "text", nullable: true),
                Hangfire_DeleteFoldersCustomer     = table.Column<string>(name: "Hangfire_DeleteFoldersCustomer", type: "text", nullable: true),
                Hangfire_CheckInvalidRecord        = table.Column<string>(name: "Hangfire_CheckInvalidRecord", type: "text", nullable: true),
                HostEnv                            = table.Column<string>(name: "HostEnv", type: "text", nullable: true),
                Hangfire_RestoreServerOptions      = table.Column<string>(name: "Hangfire_RestoreServerOptions", type: "text", nullable: true),
                Hangfire_MyJiraOption              = table.Column<string>(name: "Hangfire_MyJiraOption", type: "text", nullable: true),
                Recaptcha_SecretKey                = table.Column<string>(name: "Recaptcha_SecretKey", type: "text", nullable: true),
                Recaptcha_PrivateKey               = table.Column<string>(name: "Recaptcha_PrivateKey", type: "text", nullable: true),
                Hangfire_SendWarningEmail          = table.Column<string>(name: "Hangfire_SendWarningEmail", type: "text", nullable: true),
                Logger_FilePath                    = table.Column<string>(name: "Logger_FilePath", type: "text", nullable: true),
                Hangfire_WarningUserOptions        = table.Column<string>(name: "Hangfire_WarningUserOptions", type: "text", nullable: true),
                Hangfire_CalculatingBillOptions    = table.Column<string>(name: "Hangfire_CalculatingBillOptions", type: "text", nullable: true),
                Hangfire_SendSurveyOptions         = table.Column<string>(name: "Hangfire_SendSurveyOptions", type: "text", nullable: true),
                Hangfire_BKDbOptions               = table.Column<string>(name: "Hangfire_BKDbOptions", type: "text", nullable: true),
                Hangfire_CompanyLicence            = table.Column<string>(name: "Hangfire_CompanyLicence", type: "text", nullable: true),
                Hangfire_HealthCheckerOptions      = table.Column<string>(name: "Hangfire_HealthCheckerOptions", type: "text", nullable: true),
                Hangfire_CheckOpenAINews           = table.Column<string>(name: "Hangfire_CheckOpenAINews", type: "text", nullable: true),
                Hangfire_BackupDbOptions           = table.Column<string>(name: "Hangfire_BackupDbOptions", type: "text", nullable: true),
                Hangfire_BackupFilesOptions        = table.Column<string>(name: "Hangfire_BackupFilesOptions", type: "text", nullable: true),
                AllowPmQueryParam                  = table.Column<bool>(name: "AllowPmQueryParam", type: "boolean", nullable: false),
                IsInMigration                      = table.Column<bool>(name: "IsInMigration", type: "boolean", nullable: false),
                JiraUriPath                        = table.Column<string>(name: "JiraUriPath", type: "text", nullable: true),
                JiraUserMail                       = table.Column<string>(name: "JiraUserMail", type: "text", nullable: true),
                JiraAppPassword                    = table.Column<string>(name: "JiraAppPassword", type: "text", nullable: true),
                JiraProject                        = table.Column<string>(name: "JiraProject", type: "text", nullable: true),
                EnableEmailTracking                = table.Column<bool>(name: "EnableEmailTracking", type: "boolean", nullable: false),
                MailgunUrl                         = table.Column<string>(name: "MailgunUrl", type: "text", nullable: true),
                MaximumAddTaskIssueInMonth         = table.Column<int>(name: "MaximumAddTaskIssueInMonth", type: "integer", nullable: false),
                IsLicenceQuotaExceeded             = table.Column<bool>(name: "IsLicenceQuotaExceeded", type: "boolean", nullable: false),
                Hangfire_SyncContractee            = table.Column<string>(name: "Hangfire_SyncContractee", type: "text", nullable: true),
                Smtp_Sender_Name                   = table.Column<string>(name: "Smtp_Sender_Name", type: "text", nullable: true),
                Hangfire_ReminderEmail             = table.Column<string>(name: "Hangfire_ReminderEmail", type: "text", nullable: true),
                IsRegisterLicenceQuotaExceeded     = table.Column<bool>(name: "IsRegisterLicenceQuotaExceeded", type: "boolean", nullable: false),
                Hangfire_AIJobsOptions             = table.Column<string>(name: "Hangfire_AIJobsOptions", type: "text", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_AppSetting", x => x.Id));

        // Only two nullable text columns besides the generated Id. No seed row and no other key or
        // index exist.
        migrationBuilder.CreateTable(
            name: "Bookmarks",
            columns: table => new
            {
                Id                       = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                InfoForMigration         = table.Column<string>(name: "InfoForMigration", type: "text", nullable: true),
                InfoForMigrationCustomer = table.Column<string>(name: "InfoForMigrationCustomer", type: "text", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_Bookmarks", x => x.Id));

        // CanvasWorkspaceId carries no identity annotation, so PostgreSQL does not generate it.
        // Every insert must supply a value, or the NOT NULL key rejects the row. CreateDate and
        // ChangeDate are date columns, so several edits on one day leave the same ChangeDate.
        // UserId and FolderId are required plain integers with no foreign key.
        migrationBuilder.CreateTable(
            name: "CanvasWorkspaces",
            columns: table => new
            {
                CanvasWorkspaceId = table.Column<int>("integer", nullable: false),
                Title             = table.Column<string>(name: "Title", type: "text", nullable: false),
                Content           = table.Column<string>(name: "Content", type: "text", nullable: false),
                CreateDate        = table.Column<DateTime>(name: "CreateDate", type: "date", nullable: false),
                ChangeDate        = table.Column<DateTime>(name: "ChangeDate", type: "date", nullable: false),
                UserId            = table.Column<int>(name: "UserId", type: "integer", nullable: false),
                FolderId          = table.Column<int>(name: "FolderId", type: "integer", nullable: false),
                CompanyId         = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_CanvasWorkspaces", x => x.CanvasWorkspaceId));

        // The key is CommentFileId, which Comments.CommentFileId references further down through a
        // foreign key with no delete rule. A CommentFiles row therefore cannot be deleted while
        // any comment points at it. IsDeleted is an ordinary flag column, and setting it leaves
        // the row in place, so existing references stay valid. Version is a required integer with
        // no uniqueness, so several rows may share a Name and Version.
        migrationBuilder.CreateTable(
            name: "CommentFiles",
            columns: table => new
            {
                CommentFileId = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Name          = table.Column<string>(name: "Name", type: "text", nullable: false),
                Path          = table.Column<string>(name: "Path", type: "text", nullable: false),
                Version       = table.Column<int>(name: "Version", type: "integer", nullable: false),
                CreateDate    = table.Column<DateTime>(name: "CreateDate", type: "date", nullable: false),
                UserId        = table.Column<int>(name: "UserId", type: "integer", nullable: false),
                FolderId      = table.Column<int>(name: "FolderId", type: "integer", nullable: false),
                IsDeleted     = table.Column<bool>(name: "IsDeleted", type: "boolean", nullable: false),
                CompanyId     = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_CommentFiles", x => x.CommentFileId));

        // EventType is an integer code and EventData is free text. CompanyEventInitiatorId is a
        // nullable plain integer. CompanyEventUsers.CompanyEventId refers back to this table only
        // by value, so deleting an event here leaves its CompanyEventUsers rows untouched.
        // CreateDate keeps the full timestamp with its offset.
        migrationBuilder.CreateTable(
            name: "CompanyEvents",
            columns: table => new
            {
                CompanyEventId          = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                EventType               = table.Column<int>(name: "EventType", type: "integer", nullable: false),
                EventData               = table.Column<string>(name: "EventData", type: "text", nullable: true),
                CreateDate              = table.Column<DateTimeOffset>(name: "CreateDate", type: "timestamp with time zone", nullable: false),
                CompanyEventInitiatorId = table.Column<int>(name: "CompanyEventInitiatorId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_CompanyEvents", x => x.CompanyEventId));

        // CompanyEventId is NOT NULL while UserId is nullable, so every row names an event but
        // need not name a user. UserType is an integer code. CompanyEventClientNoticeId is
        // optional. None of these ids is a foreign key, so the database accepts values for events
        // or users that do not exist.
        migrationBuilder.CreateTable(
            name: "CompanyEventUsers",
            columns: table => new
            {
                CompanyEventUserId         = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                UserType                   = table.Column<int>(name: "UserType", type: "integer", nullable: false),
                CreateDate                 = table.Column<DateTimeOffset>(name: "CreateDate", type: "timestamp with time zone", nullable: false),
                UserId                     = table.Column<int>(name: "UserId", type: "integer", nullable: true),
                CompanyEventId             = table.Column<int>(name: "CompanyEventId", type: "integer", nullable: false),
                CompanyEventClientNoticeId = table.Column<int>(name: "CompanyEventClientNoticeId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_CompanyEventUsers", x => x.CompanyEventUserId));

        // CompanyId is NOT NULL here, unlike most tables where it is nullable, so every row must
        // belong to a company. PerMonth, Used and Unused are separate required integers. The
        // schema does not enforce any sum between them, so a row with PerMonth 10, Used 4 and
        // Unused 9 is accepted. CreditPatch and TotalCreditBeforeChanges are the only optional
        // numbers.
        migrationBuilder.CreateTable(
            name: "CreditIssues",
            columns: table => new
            {
                Id                       = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                CompanyId                = table.Column<int>(name: "CompanyId", type: "integer", nullable: false),
                PerMonth                 = table.Column<int>(name: "PerMonth", type: "integer", nullable: false),
                Used                     = table.Column<int>(name: "Used", type: "integer", nullable: false),
                Unused                   = table.Column<int>(name: "Unused", type: "integer", nullable: false),
                CreateDate               = table.Column<DateTime>(name: "CreateDate", type: "date", nullable: false),
                ChangeDate               = table.Column<DateTime>(name: "ChangeDate", type: "date", nullable: false),
                CreditPatch              = table.Column<int>(name: "CreditPatch", type: "integer", nullable: true),
                TotalCreditBeforeChanges = table.Column<int>(name: "TotalCreditBeforeChanges", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_CreditIssues", x => x.Id));

        // UserEmail, CustomerId and UserId are NOT NULL, so a row cannot be written without a
        // recipient address and both ids. Status and Message may be null. Date is date-only, so
        // several mails on one day share the same Date, and only Id tells them apart.
        migrationBuilder.CreateTable(
            name: "EmailLogs",
            columns: table => new
            {
                Id         = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Date       = table.Column<DateTime>(name: "Date", type: "date", nullable: false),
                UserEmail  = table.Column<string>(name: "UserEmail", type: "text", nullable: false),
                Status     = table.Column<string>(name: "Status", type: "text", nullable: true),
                Message    = table.Column<string>(name: "Message", type: "text", nullable: true),
                CustomerId = table.Column<int>(name: "CustomerId", type: "integer", nullable: false),
                UserId     = table.Column<int>(name: "UserId", type: "integer", nullable: false),
                CompanyId  = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_EmailLogs", x => x.Id));

        // Key and Value are nullable text, and CompanyId and CustomerId are both nullable. The
        // database therefore accepts a row that names neither a company nor a customer. No unique
        // index covers Key with either id, so duplicate keys for the same scope are possible.
        migrationBuilder.CreateTable(
            name: "EmailSettings",
            columns: table => new
            {
                Id         = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Key        = table.Column<string>(name: "Key", type: "text", nullable: true),
                Value      = table.Column<string>(name: "Value", type: "text", nullable: true),
                CompanyId  = table.Column<int>(name: "CompanyId", type: "integer", nullable: true),
                CustomerId = table.Column<int>(name: "CustomerId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_EmailSettings", x => x.Id));

        // Has the same template columns as EmailTemplates below but without CustomerId and
        // CompanyId. Position and Delay are NOT NULL integers with no database default. An insert
        // through EF gets 0 when the property is left unset, but raw SQL that omits them fails.
        migrationBuilder.CreateTable(
            name: "EmailTemplate_Default",
            columns: table => new
            {
                Id        = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Name      = table.Column<string>(name: "Name", type: "text", nullable: true),
                Shortcode = table.Column<string>(name: "Shortcode", type: "text", nullable: true),
                Subject   = table.Column<string>(name: "Subject", type: "text", nullable: true),
                Template  = table.Column<string>(name: "Template", type: "text", nullable: true),
                IsActive  = table.Column<bool>(name: "IsActive", type: "boolean", nullable: false),
                Position  = table.Column<int>(name: "Position", type: "integer", nullable: false),
                Delay     = table.Column<int>(name: "Delay", type: "integer", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_EmailTemplate_Default", x => x.Id));

        // Seeded below with eight placeholder keys, FIRST_NAME through MSG. Key has no unique
        // index, so the database would accept a second row with the same key.
        migrationBuilder.CreateTable(
            name: "EmailTemplateArguments",
            columns: table => new
            {
                Id          = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Key         = table.Column<string>(name: "Key", type: "text", nullable: true),
                Type        = table.Column<string>(name: "Type", type: "text", nullable: true),
                Description = table.Column<string>(name: "Description", type: "text", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_EmailTemplateArguments", x => x.Id));

        // Repeats the EmailTemplate_Default columns and adds nullable CustomerId and CompanyId,
        // neither of them a foreign key. Shortcode has no unique index, so two templates for the
        // same company may share one.
        migrationBuilder.CreateTable(
            name: "EmailTemplates",
            columns: table => new
            {
                Id         = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Name       = table.Column<string>(name: "Name", type: "text", nullable: true),
                Shortcode  = table.Column<string>(name: "Shortcode", type: "text", nullable: true),
                Subject    = table.Column<string>(name: "Subject", type: "text", nullable: true),
                Template   = table.Column<string>(name: "Template", type: "text", nullable: true),
                IsActive   = table.Column<bool>(name: "IsActive", type: "boolean", nullable: false),
                CustomerId = table.Column<int>(name: "CustomerId", type: "integer", nullable: true),
                CompanyId  = table.Column<int>(name: "CompanyId", type: "integer", nullable: true),
                Position   = table.Column<int>(name: "Position", type: "integer", nullable: false),
                Delay      = table.Column<int>(name: "Delay", type: "integer", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_EmailTemplates", x => x.Id));

        // StartDate and EndDate are date columns with no check that EndDate is not before
        // StartDate. AccountId is text, as in AdminLogs, and Schema, AccountType and ModuleType
        // are free text rather than integer codes. Comparisons on them are therefore string
        // comparisons.
        migrationBuilder.CreateTable(
            name: "Events",
            columns: table => new
            {
                Id          = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Title       = table.Column<string>(name: "Title", type: "text", nullable: true),
                Content     = table.Column<string>(name: "Content", type: "text", nullable: true),
                StartDate   = table.Column<DateTime>(name: "StartDate", type: "date", nullable: false),
                EndDate     = table.Column<DateTime>(name: "EndDate", type: "date", nullable: false),
                Schema      = table.Column<string>(name: "Schema", type: "text", nullable: true),
                AccountType = table.Column<string>(name: "AccountType", type: "text", nullable: true),
                ModuleType  = table.Column<string>(name: "ModuleType", type: "text", nullable: true),
                AccountId   = table.Column<string>(name: "AccountId", type: "text", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_Events", x => x.Id));

        // Four nullable text columns and the generated Id. No seed rows are added and no index
        // exists on Name.
        migrationBuilder.CreateTable(
            name: "ExpertAIProps",
            columns: table => new
            {
                Id          = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Name        = table.Column<string>(name: "Name", type: "text", nullable: true),
                Description = table.Column<string>(name: "Description", type: "text", nullable: true),
                Model       = table.Column<string>(name: "Model", type: "text", nullable: true),
                Source      = table.Column<string>(name: "Source", type: "text", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_ExpertAIProps", x => x.Id));

        // Folders must be created before DataConnections and Comments, whose foreign keys point
        // here. DataConnections.Owner cascades, so deleting a folder deletes its connections.
        // Comments.FolderId has no delete rule, so deleting a folder fails while any comment still
        // names it. ParentId is a plain nullable integer, so the database does not check the
        // folder tree, and a ParentId may name a folder that does not exist. CustomerId, UserId
        // and FolderOwnerId are NOT NULL, which is why the seed row below passes 0 for each.
        migrationBuilder.CreateTable(
            name: "Folders",
            columns: table => new
            {
                Id                  = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Name              = table.Column<string>(name: "Name", type: "text", nullable: false),
                Path              = table.Column<string>(name: "Path", type: "text", nullable: false),
                DateStart         = table.Column<DateTime>(name: "DateStart", type: "date", nullable: false),
                CreateDate        = table.Column<DateTime>(name: "CreateDate", type: "date", nullable: false),
                ChangeDate        = table.Column<DateTime>(name: "ChangeDate", type: "date", nullable: false),
                IsOpenFolder      = table.Column<bool>(name: "IsOpenFolder", type: "boolean", nullable: false),
                DateEnd           = table.Column<DateTime>(name: "DateEnd", type: "date", nullable: true),
                EstimateTime      = table.Column<int>(name: "EstimateTime", type: "integer", nullable: true),
                IsArchive         = table.Column<bool>(name: "IsArchive", type: "boolean", nullable: false),
                FileTag           = table.Column<int>(name: "FileTag", type: "integer", nullable: true),
                IsDeleted         = table.Column<bool>(name: "IsDeleted", type: "boolean", nullable: false),
                TrackingRuleFrame = table.Column<string>(name: "TrackingRuleFrame", type: "text", nullable: true),
                ParentId          = table.Column<int>(name: "ParentId", type: "integer", nullable: true),
                FolderTypeId      = table.Column<int>(name: "FolderTypeId", type: "integer", nullable: true),
                CustomerId        = table.Column<int>(name: "CustomerId", type: "integer", nullable: false),
                UserId             = table.Column<int>(name: "UserId", type: "integer", nullable: false),
                FolderOwnerId      = table.Column<int>(name: "FolderOwnerId", type: "integer", nullable: false),
                CaseId            = table.Column<int>(name: "CaseId", type: "integer", nullable: true),
                Document          = table.Column<string>(name: "Document", type: "text", nullable: true),
                PrettyCaseId      = table.Column<int>(name: "PrettyCaseId", type: "integer", nullable: true),
                CompanyId         = table.Column<int>(name: "CompanyId", type: "integer", nullable: true),
                ProductId         = table.Column<int>(name: "ProductId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_Folders", x => x.Id));

        // Name is required and Description optional. The seed below adds 14 rows.
        // Folders.FolderTypeId refers to these rows by value only, so deleting one leaves folders
        // that still carry its Id.
        migrationBuilder.CreateTable(
            name: "FolderTypes",
            columns: table => new
            {
                Id          = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Name        = table.Column<string>(name: "Name", type: "text", nullable: false),
                Description = table.Column<string>(name: "Description", type: "text", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_FolderTypes", x => x.Id));

        // The key is GrantId. Besides the provider Access… flags, keys and models that
        // AIGrantConfigurations also has, it holds the CreateAccess…/Access… permission flags and
        // two limits. FileSizeLimit and StorageSizeLimit are bigint, so they can exceed the
        // 2,147,483,647 ceiling of a PostgreSQL integer. The seed row sets both to 10,000,000.
        // CustomerId and CompanyId are nullable, and the seeded row leaves both null.
        migrationBuilder.CreateTable(
            name: "Grants",
            columns: table => new
            {
                GrantId                        = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                CreateAccessCreateEditFolder   = table.Column<bool>(name: "CreateAccessCreateEditFolder", type: "boolean", nullable: false),
                CreateAccessOpenEditFolder     = table.Column<bool>(name: "CreateAccessOpenEditFolder", type: "boolean", nullable: false),
                CreateAccessComments           = table.Column<bool>(name: "CreateAccessComments", type: "boolean", nullable: false),
                CreateAccessManageTasks        = table.Column<bool>(name: "CreateAccessManageTasks", type: "boolean", nullable: false),
                AccessCreateProcess            = table.Column<bool>(name: "AccessCreateProcess", type: "boolean", nullable: false),
                AccessEditProcess              = table.Column<bool>(name: "AccessEditProcess", type: "boolean", nullable: false),
                FileSizeLimit                  = table.Column<long>(name: "FileSizeLimit", type: "bigint", nullable: false),
                StorageSizeLimit               = table.Column<long>(name: "StorageSizeLimit", type: "bigint", nullable: false),
                AccessOpenAI                   = table.Column<bool>(name: "AccessOpenAI", type: "boolean", nullable: false),
                OpenAIKey                      = table.Column<string>(name: "OpenAIKey", type: "text", nullable: true),
                OpenAIModel                    = table.Column<string>(name: "OpenAIModel", type: "text", nullable: true),
                AccessLangServer               = table.Column<bool>(name: "AccessLangServer", type: "boolean", nullable: false),
                LangServerKey                  = table.Column<string>(name: "LangServerKey", type: "text", nullable: true),
                LangServerModel                = table.Column<string>(name: "LangServerModel", type: "text", nullable: true),
                AccessLMStudioAI               = table.Column<bool>(name: "AccessLMStudioAI", type: "boolean", nullable: false),
                LMStudioURL                    = table.Column<string>(name: "LMStudioURL", type: "text", nullable: true),
                LMStudioModel                  = table.Column<string>(name: "LMStudioModel", type: "text", nullable: true),
                AccessGroq                     = table.Column<bool>(name: "AccessGroq", type: "boolean", nullable: false),
                GroqKey                        = table.Column<string>(name: "GroqKey", type: "text", nullable: true),
                GroqModel                      = table.Column<string>(name: "GroqModel", type: "text", nullable: true),
                AccessOpenRouter               = table.Column<bool>(name: "AccessOpenRouter", type: "boolean", nullable: false),
                OpenRouterKey                  = table.Column<string>(name: "OpenRouterKey", type: "text", nullable: true),
                OpenRouterModel                = table.Column<string>(name: "OpenRouterModel", type: "text", nullable: true),
                ProxyServerURL                 = table.Column<string>(name: "ProxyServerURL", type: "text", nullable: true),
                CreateAccessRunSimulation      = table.Column<bool>(name: "CreateAccessRunSimulation", type: "boolean", nullable: false),
                AccessTextAnalysis             = table.Column<bool>(name: "AccessTextAnalysis", type: "boolean", nullable: false),
                CreateAccessCreateEditDocument = table.Column<bool>(name: "CreateAccessCreateEditDocument", type: "boolean", nullable: false),
                CustomerId                     = table.Column<int>(name: "CustomerId", type: "integer", nullable: true),
                AccessAINews                   = table.Column<bool>(name: "AccessAINews", type: "boolean", nullable: false),
                CreateAccessOpenEditDocument   = table.Column<bool>(name: "CreateAccessOpenEditDocument", type: "boolean", nullable: false),
                CompanyId                      = table.Column<int>(name: "CompanyId", type: "integer", nullable: true),
                AccessMistralAI                = table.Column<bool>(name: "AccessMistralAI", type: "boolean", nullable: false),
                MistralAIKey                   = table.Column<string>(name: "MistralAIKey", type: "text", nullable: true),
                MistralAIModel                 = table.Column<string>(name: "MistralAIModel", type: "text", nullable: true),
                AccessCreateMap                = table.Column<bool>(name: "AccessCreateMap", type: "boolean", nullable: false),
                AccessViewMap                  = table.Column<bool>(name: "AccessViewMap", type: "boolean", nullable: false),
                AccessTextSimilarity           = table.Column<bool>(name: "AccessTextSimilarity", type: "boolean", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_Grants", x => x.GrantId));

        // Date is date-only, and Operation and Data are free nullable text, so rows are identified
        // only by their generated Id. No index exists on Date, so filtering by day reads the whole
        // table.
        migrationBuilder.CreateTable(
            name: "HangfireLogs",
            columns: table => new
            {
                Id        = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Date      = table.Column<DateTime>(name: "Date", type: "date", nullable: false),
                Operation = table.Column<string>(name: "Operation", type: "text", nullable: true),
                Data      = table.Column<string>(name: "Data", type: "text", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_HangfireLogs", x => x.Id));

        // UserName, Email, FirstName, LastName and the text column after UserName are NOT NULL, so
        // an invite row must be complete when inserted. AccessLevel is a required integer rather
        // than a foreign key to AccessLevels, so a value such as 7 is accepted even though the
        // seeded Ids only run from 1 to 5. CustomerId and FolderId are also required plain
        // integers.
        migrationBuilder.CreateTable(
            name: "Invite",
            columns: table => new
            {
                Id           = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                UserName     = table.Column<string>(name: "UserName", type: "text", nullable: false),
                Password     = table.Column<string>(name: "Password", type: "text", nullable: false),
                Email        = table.Column<string>(name: "Email", type: "text", nullable: false),
                FirstName    = table.Column<string>(name: "FirstName", type: "text", nullable: false),
                LastName     = table.Column<string>(name: "LastName", type: "text", nullable: false),
                PhoneNumber  = table.Column<string>(name: "PhoneNumber", type: "text", nullable: true),
                IsDismissed  = table.Column<bool>(name: "IsDismissed", type: "boolean", nullable: false),
                DateUpdate   = table.Column<DateTime>(name: "DateUpdate", type: "date", nullable: false),
                SubscribedTo = table.Column<string>(name: "SubscribedTo", type: "text", nullable: true),
                Location     = table.Column<string>(name: "Location", type: "text", nullable: true),
                CustomerId   = table.Column<int>(name: "CustomerId", type: "integer", nullable: false),
                FolderId     = table.Column<int>(name: "FolderId", type: "integer", nullable: false),
                AccessLevel  = table.Column<int>(name: "AccessLevel", type: "integer", nullable: false),
                CompanyId    = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_Invite", x => x.Id));

        // Keeps one counter, UsedToday, together with the InitDate day it belongs to. CompanyId is
        // nullable. No unique index covers CompanyId and InitDate, so the database accepts two
        // rows for the same company and day, and each would hold its own count.
        migrationBuilder.CreateTable(
            name: "IntegrationJiraMonitorings",
            columns: table => new
            {
                IntegrationJiraMonitoringId = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                InitDate                    = table.Column<DateTime>(name: "InitDate", type: "date", nullable: false),
                UsedToday                   = table.Column<int>(name: "UsedToday", type: "integer", nullable: false),
                CompanyId                   = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_IntegrationJiraMonitorings", x => x.IntegrationJiraMonitoringId));

        // LicenceCode, PublicKey, Version and ConfirmationID are NOT NULL text, and DateExpires is
        // the only nullable column, a date. NumberOfCompanies and NumberOfHosts are required
        // counts with no range check. MyCompanies.LicenceKeyId names a row here, but no foreign
        // key enforces it.
        migrationBuilder.CreateTable(
            name: "LicenceKeys",
            columns: table => new
            {
                LicenceKeyId      = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                LicenceKeyType    = table.Column<int>(name: "LicenceKeyType", type: "integer", nullable: false),
                DateExpires       = table.Column<DateTime>(name: "DateExpires", type: "date", nullable: true),
                LicenceCode       = table.Column<string>(name: "LicenceCode", type: "text", nullable: false),
                PublicKey         = table.Column<string>(name: "PublicKey", type: "text", nullable: false),
                EnableTrial       = table.Column<bool>(name: "EnableTrial", type: "boolean", nullable: false),
                Version           = table.Column<string>(name: "Version", type: "text", nullable: false),
                ConfirmationID    = table.Column<string>(name: "ConfirmationID", type: "text", nullable: false),
                NumberOfCompanies = table.Column<int>(name: "NumberOfCompanies", type: "integer", nullable: false),
                NumberOfHosts     = table.Column<int>(name: "NumberOfHosts", type: "integer", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_LicenceKeys", x => x.LicenceKeyId));

        // This table named Migrations is separate from the history table EF Core keeps for applied
        // migrations, by default __EFMigrationsHistory, so the two do not clash. Point and Status
        // are required integer codes and Info is free text. CreateDate and UpdateDate are
        // timestamp with time zone and keep the time of day.
        migrationBuilder.CreateTable(
            name: "Migrations",
            columns: table => new
            {
                Id         = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Point      = table.Column<int>(name: "Point", type: "integer", nullable: false),
                Status     = table.Column<int>(name: "Status", type: "integer", nullable: false),
                Info       = table.Column<string>(name: "Info", type: "text", nullable: true),
                CreateDate = table.Column<DateTimeOffset>(name: "CreateDate", type: "timestamp with time zone", nullable: false),
                UpdateDate = table.Column<DateTimeOffset>(name: "UpdateDate", type: "timestamp with time zone", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_Migrations", x => x.Id));

        // Name, DisplayName, Email, FirstName and LastName are required, and PhoneNumber is the
        // only optional text. LicenceKeyId is a required integer with no foreign key. The
        // CompanyId columns across the other tables are plain integers, and none has a foreign key
        // to this table, so deleting a company here changes no other row.
        migrationBuilder.CreateTable(
            name: "MyCompanies",
            columns: table => new
            {
                Id           = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                IsActive     = table.Column<bool>(name: "IsActive", type: "boolean", nullable: false),
                CreateDate   = table.Column<DateTimeOffset>(name: "CreateDate", type: "timestamp with time zone", nullable: false),
                ChangeDate   = table.Column<DateTimeOffset>(name: "ChangeDate", type: "timestamp with time zone", nullable: false),
                Name         = table.Column<string>(name: "Name", type: "text", nullable: false),
                DisplayName  = table.Column<string>(name: "DisplayName", type: "text", nullable: false),
                Email        = table.Column<string>(name: "Email", type: "text", nullable: false),
                PhoneNumber  = table.Column<string>(name: "PhoneNumber", type: "text", nullable: true),
                FirstName    = table.Column<string>(name: "FirstName", type: "text", nullable: false),
                LastName     = table.Column<string>(name: "LastName", type: "text", nullable: false),
                LicenceKeyId = table.Column<int>(name: "LicenceKeyId", type: "integer", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_MyCompanies", x => x.Id));

        // Date is date-only, so each seeded row keeps only its day. Content is unbounded nullable
        // text and holds the multi-line strings seeded below unchanged.
        migrationBuilder.CreateTable(
            name: "NewsLogs",
            columns: table => new
            {
                Id      = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Date    = table.Column<DateTime>(name: "Date", type: "date", nullable: false),
                Content = table.Column<string>(name: "Content", type: "text", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_NewsLogs", x => x.Id));

        // Operation and Title are both required. The seed below adds five operation codes whose
        // Title holds numbered placeholders. NotificationTypes has the same three columns plus
        // nullable scope ids.
        migrationBuilder.CreateTable(
            name: "NotificationDefaultTypes",
            columns: table => new
            {
                Id       = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Operation = table.Column<string>(name: "Operation", type: "text", nullable: false),
                Title     = table.Column<string>(name: "Title", type: "text", nullable: false),
                IsActive  = table.Column<bool>(name: "IsActive", type: "boolean", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_NotificationDefaultTypes", x => x.Id));

        // CustomerId and UserId are required, and Status is free text rather than an integer code.
        // No index exists on UserId, so reading one user's notifications scans the table.
        migrationBuilder.CreateTable(
            name: "Notifications",
            columns: table => new
            {
                Id              = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Date            = table.Column<DateTime>(name: "Date", type: "date", nullable: false),
                Status          = table.Column<string>(name: "Status", type: "text", nullable: true),
                NotificationMsg = table.Column<string>(name: "NotificationMsg", type: "text", nullable: true),
                CustomerId      = table.Column<int>(name: "CustomerId", type: "integer", nullable: false),
                UserId          = table.Column<int>(name: "UserId", type: "integer", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_Notifications", x => x.Id));

        // Every scope id, from CustomerId down to DisabledByCompanyRuleId, is a nullable plain
        // integer, so a row can name any combination of them, including none. None is a foreign
        // key. Deleting a folder, process, report or comment leaves rows here that still carry its
        // Id. The PrimaryKey call is split over two lines but selects Id as usual.
        migrationBuilder.CreateTable(
            name: "NotificationTypes",
            columns: table => new
            {
                Id             = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Operation      = table.Column<string>(name: "Operation", type: "text", nullable: false),
                Title          = table.Column<string>(name: "Title", type: "text", nullable: false),
                IsActive       = table.Column<bool>(name: "IsActive", type: "boolean", nullable: false),
                CustomerId     = table.Column<int>(name: "CustomerId", type: "integer", nullable: true),
                FolderId       = table.Column<int>(name: "FolderId", type: "integer", nullable: true),
                UserId          = table.Column<int>(name: "UserId", type: "integer", nullable: true),
                CompanyId      = table.Column<int>(name: "CompanyId", type: "integer", nullable: true),
                ProcessId      = table.Column<int>(name: "ProcessId", type: "integer", nullable: true),
                ReportId       = table.Column<int>(name: "ReportId", type: "integer", nullable: true),
                CommentFileId  = table.Column<int>(name: "CommentFileId", type: "integer", nullable: true),
                CommentId      = table.Column<int>(name: "CommentId", type: "integer", nullable: true),
                TaskMiningReportId     = table.Column<int>(name: "TaskMiningReportId", type: "integer", nullable: true),
                ProductId              = table.Column<int>(name: "ProductId", type: "integer", nullable: true),
                ProjectId              = table.Column<int>(name: "ProjectId", type: "integer", nullable: true),
                DisabledByCompanyRuleId= table.Column<int>(name: "DisabledByCompanyRuleId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_NotificationTypes",
                x => x.Id));

        // Like CanvasWorkspaces, Id has no identity annotation, so each insert must supply it.
        // DateTimeScheduled is a date column despite its name, so a value of a given day at 14:30
        // is stored as that day only and the time is lost.
        migrationBuilder.CreateTable(
            name: "OptionsSurveys",
            columns: table => new
            {
                Id                = table.Column<int>("integer", nullable: false),
                DateTimeScheduled = table.Column<DateTime>(name: "DateTimeScheduled", type: "date", nullable: false),
                CustomerId        = table.Column<int>(name: "CustomerId", type: "integer", nullable: false),
                CompanyId         = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_OptionsSurveys", x => x.Id));

        // Name and Value are both NOT NULL text. Numeric settings are stored as strings, such as
        // the seeded outlier value 0.002, so readers must parse them. Name has no unique index, so
        // a company row and a row with null CompanyId can share a Name.
        migrationBuilder.CreateTable(
            name: "Parameters",
            columns: table => new
            {
                Id          = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Name        = table.Column<string>(name: "Name", type: "text", nullable: false),
                Value       = table.Column<string>(name: "Value", type: "text", nullable: false),
                Description = table.Column<string>(name: "Description", type: "text", nullable: true),
                CompanyId   = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_Parameters", x => x.Id));

        // Has the same AllowAnalytics, AllowErrorsLog, Description and Module columns as
        // PermissionCompaniesDefault, plus a nullable CompanyId. It gets no seed rows, unlike that
        // table. No unique index on CompanyId and Module prevents two rows for the same pair.
        migrationBuilder.CreateTable(
            name: "PermissionCompanies",
            columns: table => new
            {
                Id            = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                AllowAnalytics = table.Column<bool>(name: "AllowAnalytics", type: "boolean", nullable: false),
                AllowErrorsLog = table.Column<bool>(name: "AllowErrorsLog", type: "boolean", nullable: false),
                Description    = table.Column<string>(name: "Description", type: "text", nullable: true),
                Module         = table.Column<int>(name: "Module", type: "integer", nullable: false),
                CompanyId      = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_PermissionCompanies", x => x.Id));

        // The seed below adds eleven rows, one per Module value from 1 to 11. Each row's Id equals
        // its Module, and both flags are false.
        migrationBuilder.CreateTable(
            name: "PermissionCompaniesDefault",
            columns: table => new
            {
                Id             = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                AllowAnalytics = table.Column<bool>(name: "AllowAnalytics", type: "boolean", nullable: false),
                AllowErrorsLog = table.Column<bool>(name: "AllowErrorsLog", type: "boolean", nullable: false),
                Description    = table.Column<string>(name: "Description", type: "text", nullable: true),
                Module         = table.Column<int>(name: "Module", type: "integer", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_PermissionCompaniesDefault", x => x.Id));

        // Reports, Integrations, ProcessInstances and TaskMiningProcessMapConfigs all reference
        // Processes.Id with cascade. Deleting a process therefore removes those rows, and the
        // deleted reports cascade further, unless an Integrations or ProcessInstances row outside
        // the cascade still points at one of those reports. The member UseTemplateForAi maps to
        // the column UseTemplateForAI, the name the raw SQL at the end quotes. That SQL inserts by
        // quoted column names, so renaming a column here must be matched there. LockedAt is a date
        // column, so only the day of a lock is kept.
        migrationBuilder.CreateTable(
            name: "Processes",
            columns: table => new
            {
                Id                   = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Title                = table.Column<string>(name: "Title", type: "text", nullable: false),
                Content              = table.Column<string>(name: "Content", type: "text", nullable: false),
                MaxCost              = table.Column<decimal>(name: "MaxCost", type: "decimal(18,3)", nullable: false),
                AvgCost              = table.Column<decimal>(name: "AvgCost", type: "decimal(18,3)", nullable: false),
                MinCost              = table.Column<decimal>(name: "MinCost", type: "decimal(18,3)", nullable: false),
                IsDefined            = table.Column<bool>(name: "IsDefined", type: "boolean", nullable: false),
                BPMN                 = table.Column<string>(name: "BPMN", type: "text", nullable: true),
                BpmnSVGImg           = table.Column<string>(name: "BpmnSVGImg", type: "text", nullable: true),
                CreateDate           = table.Column<DateTime>(name: "CreateDate", type: "date", nullable: false),
                ChangeDate           = table.Column<DateTime>(name: "ChangeDate", type: "date", nullable: false),
                UseTemplateForAi     = table.Column<bool>(name: "UseTemplateForAI", type: "boolean", nullable: false),
                UserId               = table.Column<int>(name: "UserId", type: "integer", nullable: false),
                FolderId             = table.Column<int>(name: "FolderId", type: "integer", nullable: false),
                TaskMiningCaseId     = table.Column<int>(name: "TaskMiningCaseId", type: "integer", nullable: true),
                TaskMiningDiagramSummaryId = table.Column<int>(name: "TaskMiningDiagramSummaryId", type: "integer", nullable: true),
                TaskMiningVRId       = table.Column<int>(name: "TaskMiningVRId", type: "integer", nullable: true),
                IsLongProcess        = table.Column<bool>(name: "IsLongProcess", type: "boolean", nullable: false),
                CompanyId            = table.Column<int>(name: "CompanyId", type: "integer", nullable: true),
                IsLocked             = table.Column<bool>(name: "IsLocked", type: "boolean", nullable: false),
                LockedByUserId       = table.Column<int>(name: "LockedByUserId", type: "integer", nullable: true),
                LockToken            = table.Column<string>(name: "LockToken", type: "text", nullable: true),
                LockedAt             = table.Column<DateTime>(name: "LockedAt", type: "date", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_Processes", x => x.Id));

        // The members TemplateSvg and the others become the column names given in name:, so
        // TemplateSvg is stored as TemplateSVG. ProcessId and IntegrationId are required plain
        // integers with no foreign key, so these rows are not removed when a process is deleted.
        // ActionTypeText is the only required text column. HourlyCost, TransferCost and
        // ExecutionTime are nullable decimal(18,3), so 2.12345 is stored as 2.123.
        migrationBuilder.CreateTable(
            name: "ProcessIntegrationDatas",
            columns: table => new
            {
                ProcessIntegrationDataId = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                    NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Title                    = table.Column<string>(name: "Title", type: "text", nullable: true),
                Key                      = table.Column<string>(name: "Key", type: "text", nullable: true),
                Data                     = table.Column<string>(name: "Data", type: "text", nullable: true),
                Type                     = table.Column<int>(name: "Type", type: "integer", nullable: false),
                IntegrationId            = table.Column<int>(name: "IntegrationId", type: "integer", nullable: false),
                ProcessId                = table.Column<int>(name: "ProcessId", type: "integer", nullable: false),
                IsCloud                  = table.Column<bool>(name: "IsCloud", type: "boolean", nullable: false),
                TemplateSvg              = table.Column<string>(name: "TemplateSVG", type: "text", nullable: true),
                TemplateMermaid          = table.Column<string>(name: "TemplateMermaid", type: "text", nullable: true),
                TagName                  = table.Column<string>(name: "TagName", type: "text", nullable: true),
                FullXml                  = table.Column<string>(name: "FullXml", type: "text", nullable: true),
                IsRequestedAnalysis      = table.Column<bool>(name: "IsRequestedAnalysis", type: "boolean", nullable: false),
                IsExecutedTaskMining     = table.Column<bool>(name: "IsExecutedTaskMining", type: "boolean", nullable: false),
                UpdateTaskMining         = table.Column<int>(name: "UpdateTaskMining", type: "integer", nullable: false),
                Code                     = table.Column<string>(name: "Code", type: "text", nullable: true),
                ActionTypeText           = table.Column<string>(name: "ActionTypeText", type: "text", nullable: false),
                BpmnDiagram              = table.Column<string>(name: "BpmnDiagram", type: "text", nullable: true),
                HourlyCost               = table.Column<decimal>(name: "HourlyCost", type: "decimal(18,3)", nullable: true),
                TransferCost             = table.Column<decimal>(name: "TransferCost", type: "decimal(18,3)", nullable: true),
                ExecutionTime            = table.Column<decimal>(name: "ExecutionTime", type: "decimal(18,3)", nullable: true),
                CompanyId                = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_ProcessIntegrationDatas", x => x.ProcessIntegrationDataId));

        // Repeats the first eight columns of ProcessIntegrationDatas: Title, Key, Data, Type,
        // IntegrationId, ProcessId and IsCloud after its own key. ProcessId and IntegrationId are
        // again plain required integers with no foreign key. The PrimaryKey lambda on the
        // following lines selects ProcessIntegrationDataSchemaId.
        migrationBuilder.CreateTable(
            name: "ProcessIntegrationDataSchemas",
            columns: table => new
            {
                ProcessIntegrationDataSchemaId = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Title                          = table.Column<string>(name: "Title", type: "text", nullable: true),
                Key                            = table.Column<string>(name: "Key", type: "text", nullable: true),
                Data                           = table.Column<string>(name: "Data", type: "text", nullable: true),
                Type                           = table.Column<int>(name: "Type", type: "integer", nullable: false),
                IntegrationId                  = table.Column<int>(name: "IntegrationId", type: "integer", nullable: false),
                ProcessId                      = table.Column<int>(name: "ProcessId", type: "integer", nullable: false),
                IsCloud                        = table.Column<bool>(name: "IsCloud", type: "boolean", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_ProcessIntegrationDataSchemas",
                x => x.ProcessIntegrationDataSchemaId));

        // Hands the same builder to a static method on a domain entity type. Whatever operations
        // it adds are queued at this point, after all tables above and before ProcessMapRules.
        // Folders and ProcessMapRules both carry a ProductId column, but neither has a foreign key
        // in this file, so their creation does not depend on what this call adds.
        WelveLia.Domain.Entities.Products.Product.OnSetupModel(migrationBuilder);

        // ProductId is required, and MappingGroupId and ParentGroupId are optional. None of the
        // three is a foreign key. ProcessName, DomainName and StepName are required text.
        // OrderIndex is a required integer with no unique index, so two rules for one product may
        // share an OrderIndex, and sorting on it alone leaves their order undefined.
        migrationBuilder.CreateTable(
            name: "ProcessMapRules",
            columns: table => new
            {
                Id                  = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                ProductId           = table.Column<int>(name: "ProductId", type: "integer", nullable: false),
                MappingGroupId      = table.Column<int>(name: "MappingGroupId", type: "integer", nullable: true),
                ParentGroupId       = table.Column<int>(name: "ParentGroupId", type: "integer", nullable: true),
                MapType             = table.Column<int>(name: "MapType", type: "integer", nullable: false),
                ProcessName         = table.Column<string>(name: "ProcessName", type: "text", nullable: false),
                DomainName          = table.Column<string>(name: "DomainName", type: "text", nullable: false),
                StepName            = table.Column<string>(name: "StepName", type: "text", nullable: false),
                RecordedApplication = table.Column<string>(name: "RecordedApplication", type: "text", nullable: true),
                DomainType          = table.Column<int>(name: "DomainType", type: "integer", nullable: false),
                StepType            = table.Column<int>(name: "StepType", type: "integer", nullable: false),
                OrderIndex          = table.Column<int>(name: "OrderIndex", type: "integer", nullable: false),
                CreateDate          = table.Column<DateTime>(name: "CreateDate", type: "date", nullable: false),
                ChangeDate          = table.Column<DateTime>(name: "ChangeDate", type: "date", nullable: false),
                CompanyId           = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_ProcessMapRules", x => x.Id));

        // Title and ShortName are required, and ShortName has no unique index. CreateDate and
        // ChangeDate keep only the day.
        migrationBuilder.CreateTable(
            name: "PublicLibraries",
            columns: table => new
            {
                Id          = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Title       = table.Column<string>(name: "Title", type: "text", nullable: false),
                ShortName   = table.Column<string>(name: "ShortName", type: "text", nullable: false),
                Description = table.Column<string>(name: "Description", type: "text", nullable: true),
                CreateDate  = table.Column<DateTime>(name: "CreateDate", type: "date", nullable: false),
                ChangeDate  = table.Column<DateTime>(name: "ChangeDate", type: "date", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_PublicLibraries", x => x.Id));

        // Four required boolean flags and the generated Id, with no seed row, so the table starts
        // empty.
        migrationBuilder.CreateTable(
            name: "QuestionAllows",
            columns: table => new
            {
                Id            = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                AllowSimulate = table.Column<bool>(name: "AllowSimulate", type: "boolean", nullable: false),
                AllowServis   = table.Column<bool>(name: "AllowServis", type: "boolean", nullable: false),
                AllowEbay     = table.Column<bool>(name: "AllowEbay", type: "boolean", nullable: false),
                AllowGoogle   = table.Column<bool>(name: "AllowGoogle", type: "boolean", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_QuestionAllows", x => x.Id));

        // Progress is a required integer that no check constraint bounds. Type is an integer code.
        // UserId is required. UploadSettingModels.QueueId is a required integer that names a queue
        // by value only, so deleting a queue leaves those rows.
        migrationBuilder.CreateTable(
            name: "Queues",
            columns: table => new
            {
                Id         = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Type       = table.Column<int>(name: "Type", type: "integer", nullable: false),
                Progress   = table.Column<int>(name: "Progress", type: "integer", nullable: false),
                CreateDate = table.Column<DateTimeOffset>(name: "CreateDate", type: "timestamp with time zone", nullable: false),
                ChangeDate = table.Column<DateTimeOffset>(name: "ChangeDate", type: "timestamp with time zone", nullable: false),
                UserId     = table.Column<int>(name: "UserId", type: "integer", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_Queues", x => x.Id));

        // Every column from File to AllowAI is a required boolean. RoleAccessSettings has columns
        // also named FileCount, FileSize and TreeStorage, but there they are numbers, while here
        // they are only flags. Role and Type are nullable text.
        migrationBuilder.CreateTable(
            name: "RoleAccesses",
            columns: table => new
            {
                Id          = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Role        = table.Column<string>(name: "Role", type: "text", nullable: true),
                Type        = table.Column<string>(name: "Type", type: "text", nullable: true),
                File        = table.Column<bool>(name: "File", type: "boolean", nullable: false),
                Image       = table.Column<bool>(name: "Image", type: "boolean", nullable: false),
                Comment     = table.Column<bool>(name: "Comment", type: "boolean", nullable: false),
                Invite      = table.Column<bool>(name: "Invite", type: "boolean", nullable: false),
                FileCount   = table.Column<bool>(name: "FileCount", type: "boolean", nullable: false),
                FileSize    = table.Column<bool>(name: "FileSize", type: "boolean", nullable: false),
                TreeStorage = table.Column<bool>(name: "TreeStorage", type: "boolean", nullable: false),
                AllowAI     = table.Column<bool>(name: "AllowAI", type: "boolean", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_RoleAccesses", x => x.Id));

        // The seed below adds twelve rows: six Action values for each of two Role strings.
        // FileCount and TreeStorage are integers, and FileSize is decimal(18,3), so the seeded
        // 10000000 is stored as 10000000.000. AIGrantConfigurationId and CompanyId are nullable
        // plain integers, left null in every seeded row.
        migrationBuilder.CreateTable(
            name: "RoleAccessSettings",
            columns: table => new
            {
                RoleAccessSettingId    = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Role                   = table.Column<string>(name: "Role", type: "text", nullable: true),
                Action                 = table.Column<string>(name: "Action", type: "text", nullable: true),
                FileCount              = table.Column<int>(name: "FileCount", type: "integer", nullable: false),
                FileSize               = table.Column<decimal>(name: "FileSize", type: "decimal(18,3)", nullable: false),
                TreeStorage            = table.Column<int>(name: "TreeStorage", type: "integer", nullable: false),
                CompanyId              = table.Column<int>(name: "CompanyId", type: "integer", nullable: true),
                AIGrantConfigurationId = table.Column<int>(name: "AIGrantConfigurationId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_RoleAccessSettings", x => x.RoleAccessSettingId));

        // Gets no seed rows. SecuritySubGroup rows are seeded with ParentGroupId 1 to 7, and no
        // foreign key joins the two tables, so those rows exist although no SecurityGroup row
        // does.
        migrationBuilder.CreateTable(
            name: "SecurityGroup",
            columns: table => new
            {
                Id          = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Name        = table.Column<string>(name: "Name", type: "text", nullable: true),
                Description = table.Column<string>(name: "Description", type: "text", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_SecurityGroup", x => x.Id));

        // ParentGroupId is required and SecurityGroupId optional: two separate integer columns,
        // neither a foreign key. The seed sets ParentGroupId equal to each row's Id and leaves
        // SecurityGroupId null.
        migrationBuilder.CreateTable(
            name: "SecuritySubGroup",
            columns: table => new
            {
                Id              = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Name            = table.Column<string>(name: "Name", type: "text", nullable: true),
                Description     = table.Column<string>(name: "Description", type: "text", nullable: true),
                ParentGroupId   = table.Column<int>(name: "ParentGroupId", type: "integer", nullable: false),
                SecurityGroupId = table.Column<int>(name: "SecurityGroupId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_SecuritySubGroup", x => x.Id));

        // Browser, Ip, OS and Device are required, while UserId, CompanyId and Username are
        // nullable, so a row can be written without any user. Date and LastVisited are date-only,
        // so two visits on the same day leave LastVisited unchanged.
        migrationBuilder.CreateTable(
            name: "Sessions",
            columns: table => new
            {
                Id          = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Browser     = table.Column<string>(name: "Browser", type: "text", nullable: false),
                Location    = table.Column<string>(name: "Location", type: "text", nullable: true),
                Source      = table.Column<string>(name: "Source", type: "text", nullable: true),
                Date        = table.Column<DateTime>(name: "Date", type: "date", nullable: false),
                LastVisited = table.Column<DateTime>(name: "LastVisited", type: "date", nullable: false),
                Ip          = table.Column<string>(name: "Ip", type: "text", nullable: false),
                OS          = table.Column<string>(name: "OS", type: "text", nullable: false),
                Device      = table.Column<string>(name: "Device", type: "text", nullable: false),
                State       = table.Column<string>(name: "State", type: "text", nullable: true),
                Provider    = table.Column<string>(name: "Provider", type: "text", nullable: true),
                UserId      = table.Column<int>(name: "UserId", type: "integer", nullable: true),
                CompanyId   = table.Column<int>(name: "CompanyId", type: "integer", nullable: true),
                Username    = table.Column<string>(name: "Username", type: "text", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_Sessions", x => x.Id));

        // Has the AdminLogs columns plus a nullable CompanyId. AccountId is text and Date keeps
        // only the day.
        migrationBuilder.CreateTable(
            name: "SysEventLogs",
            columns: table => new
            {
                Id          = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Operation   = table.Column<string>(name: "Operation", type: "text", nullable: true),
                Description = table.Column<string>(name: "Description", type: "text", nullable: true),
                Date        = table.Column<DateTime>(name: "Date", type: "date", nullable: false),
                Role        = table.Column<string>(name: "Role", type: "text", nullable: true),
                AccountId   = table.Column<string>(name: "AccountId", type: "text", nullable: true),
                CompanyId   = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_SysEventLogs", x => x.Id));
        
        // The key is SystemAnnouncementId, selected by the PrimaryKey lambda split over the next
        // lines. StartDate and EndDate are date columns with no check on their order.
        migrationBuilder.CreateTable(
            name: "SystemAnnouncements",
            columns: table => new
            {
                SystemAnnouncementId = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Title                = table.Column<string>(name: "Title", type: "text", nullable: true),
                Content              = table.Column<string>(name: "Content", type: "text", nullable: true),
                StartDate            = table.Column<DateTime>(name: "StartDate", type: "date", nullable: false),
                EndDate              = table.Column<DateTime>(name: "EndDate", type: "date", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_SystemAnnouncements",
                x => x.SystemAnnouncementId));

        // Its key TaskManageQueueId is the target of Comments.TaskManageQueueId, a foreign key
        // with no delete rule, so a queue row cannot be deleted while a comment refers to it.
        // Type, UserId and FolderId are required integers, and Title and Content are required
        // text.
        migrationBuilder.CreateTable(
            name: "TaskManageQueues",
            columns: table => new
            {
                TaskManageQueueId = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Title             = table.Column<string>(name: "Title", type: "text", nullable: false),
                Content           = table.Column<string>(name: "Content", type: "text", nullable: false),
                CreateDate        = table.Column<DateTime>(name: "CreateDate", type: "date", nullable: false),
                ChangeDate        = table.Column<DateTime>(name: "ChangeDate", type: "date", nullable: false),
                Type              = table.Column<int>(name: "Type", type: "integer", nullable: false),
                UserId            = table.Column<int>(name: "UserId", type: "integer", nullable: false),
                FolderId          = table.Column<int>(name: "FolderId", type: "integer", nullable: false),
                CompanyId         = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_TaskManageQueues",
                x => x.TaskManageQueueId));

        // CompanyId is NOT NULL here while AccessGroupId is optional, and neither is a foreign
        // key. ApiKey passes maxLength 24 but also the explicit type text. With an explicit store
        // type, EF Core emits that type as given, so PostgreSQL does not enforce the 24-character
        // limit. NormalizedUserName and NormalizedEmail have no unique index in this migration.
        migrationBuilder.CreateTable(
            name: "Users",
            columns: table => new
            {
                Id                 = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                UserName           = table.Column<string>(name: "UserName", type: "text", nullable: true),
                NormalizedUserName = table.Column<string>(name: "NormalizedUserName", type: "text", nullable: true),
                Email              = table.Column<string>(name: "Email", type: "text", nullable: true),
                NormalizedEmail    = table.Column<string>(name: "NormalizedEmail", type: "text", nullable: true),
                EmailConfirmed     = table.Column<bool>(name: "EmailConfirmed", type: "boolean", nullable: false),
                PhoneNumber        = table.Column<string>(name: "PhoneNumber", type: "text", nullable: true),
                PhoneNumberConfirmed = table.Column<bool>(name: "PhoneNumberConfirmed", type: "boolean", nullable: false),
                IsSystemAdmin      = table.Column<bool>(name: "IsSystemAdmin", type: "boolean", nullable: false),
                ApiKey             = table.Column<string>(name: "ApiKey", type: "text", maxLength: 24, nullable: true),
                PasswordHash       = table.Column<string>(name: "PasswordHash", type: "text", nullable: true),
                SecurityStamp      = table.Column<string>(name: "SecurityStamp", type: "text", nullable: true),
                Role               = table.Column<string>(name: "Role", type: "text", nullable: true),
                FirstName          = table.Column<string>(name: "FirstName", type: "text", nullable: true),
                LastName           = table.Column<string>(name: "LastName", type: "text", nullable: true),
                TimeZoneInfo       = table.Column<string>(name: "TimeZoneInfo", type: "text", nullable: true),
                LastVisitDate      = table.Column<DateTime>(name: "LastVisitDate", type: "date", nullable: false),
                LastChangeDate     = table.Column<DateTime>(name: "LastChangeDate", type: "date", nullable: false),
                CompanyId          = table.Column<int>(name: "CompanyId", type: "integer", nullable: false),
                AccessGroupId      = table.Column<int>(name: "AccessGroupId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_Users", x => x.Id));

        // UserId is text while PortalUserId is an integer, so the table carries two user columns
        // of different types. Most columns are required. EndRow is text although StartRow and
        // NumberRow are integers. FolderId, QueueId and JiraTaskId are required plain integers
        // with no foreign key. Data is required text, so an empty upload still needs a value, such
        // as an empty string.
        migrationBuilder.CreateTable(
            name: "UploadSettingModels",
            columns: table => new
            {
                Id                 = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                FolderId           = table.Column<int>(name: "FolderId", type: "integer", nullable: false),
                UserId             = table.Column<string>(name: "UserId", type: "text", nullable: true),
                PortalUserId       = table.Column<int>(name: "PortalUserId", type: "integer", nullable: true),
                CompanyId          = table.Column<int>(name: "CompanyId", type: "integer", nullable: true),
                Title              = table.Column<string>(name: "Title", type: "text", nullable: false),
                SelectedFile       = table.Column<string>(name: "SelectedFile", type: "text", nullable: false),
                Provider           = table.Column<string>(name: "Provider", type: "text", nullable: false),
                Delimeter          = table.Column<string>(name: "Delimeter", type: "text", nullable: false),
                NumberRow          = table.Column<int>(name: "NumberRow", type: "integer", nullable: false),
                StartRow           = table.Column<int>(name: "StartRow", type: "integer", nullable: false),
                EndRow             = table.Column<string>(name: "EndRow", type: "text", nullable: false),
                Header             = table.Column<bool>(name: "Header", type: "boolean", nullable: false),
                HeaderRow          = table.Column<int>(name: "HeaderRow", type: "integer", nullable: false),
                StartHeaderColumn  = table.Column<string>(name: "StartHeaderColumn", type: "text", nullable: true),
                EndHeaderColumn    = table.Column<string>(name: "EndHeaderColumn", type: "text", nullable: true),
                Data               = table.Column<string>(name: "Data", type: "text", nullable: false),
                Total              = table.Column<int>(name: "Total", type: "integer", nullable: false),
                Column_1           = table.Column<string>(name: "Column_1", type: "text", nullable: true),
                Column_2           = table.Column<string>(name: "Column_2", type: "text", nullable: true),
                Result             = table.Column<string>(name: "Result", type: "text", nullable: true),
                Version            = table.Column<int>(name: "Version", type: "integer", nullable: false),
                KeyQueue           = table.Column<bool>(name: "KeyQueue", type: "boolean", nullable: false),
                IsSimulation       = table.Column<bool>(name: "IsSimulation", type: "boolean", nullable: false),
                QueueId            = table.Column<int>(name: "QueueId", type: "integer", nullable: false),
                UploadDate         = table.Column<DateTime>(name: "UploadDate", type: "date", nullable: false),
                Customer           = table.Column<string>(name: "Customer", type: "text", nullable: true),
                Appointment        = table.Column<string>(name: "Appointment", type: "text", nullable: true),
                Email              = table.Column<string>(name: "Email", type: "text", nullable: true),
                Period             = table.Column<string>(name: "Period", type: "text", nullable: true),
                PhoneNumber        = table.Column<string>(name: "PhoneNumber", type: "text", nullable: true),
                Place              = table.Column<string>(name: "Place", type: "text", nullable: true),
                Color              = table.Column<string>(name: "Color", type: "text", nullable: true),
                Columns            = table.Column<int>(name: "Columns", type: "integer", nullable: false),
                Rows               = table.Column<int>(name: "Rows", type: "integer", nullable: false),
                FileTag            = table.Column<int>(name: "FileTag", type: "integer", nullable: false),
                IsLockAtLoading    = table.Column<bool>(name: "IsLockAtLoading", type: "boolean", nullable: false),
                JiraTaskId         = table.Column<int>(name: "JiraTaskId", type: "integer", nullable: false),
                IsSaved            = table.Column<bool>(name: "IsSaved", type: "boolean", nullable: false),
                IsActive           = table.Column<bool>(name: "IsActive", type: "boolean", nullable: false),
                IsCompanyTwinLaneInvisible = table.Column<bool>(name: "IsCompanyTwinLaneInvisible", type: "boolean", nullable: false),
                SelectedPart       = table.Column<int>(name: "SelectedPart", type: "integer", nullable: false),
                LengthPart         = table.Column<int>(name: "LengthPart", type: "integer", nullable: false),
                IsPublic           = table.Column<bool>(name: "IsPublic", type: "boolean", nullable: false),
                IsOpenWithoutLog   = table.Column<bool>(name: "IsOpenWithoutLog", type: "boolean", nullable: false),
                ConfigUpdateRowsId = table.Column<int>(name: "ConfigUpdateRowsId", type: "integer", nullable: true)
    },
            constraints: table => table.PrimaryKey("PK_UploadSettingModels", x => x.Id));

        // Has the first columns of Processes but none of the template, task-mining or lock
        // columns. No foreign key points at it, so nothing cascades into or out of it. Its
        // identity is separate from that of Processes, so a row copied here gets a new Id unless
        // the insert supplies one.
        migrationBuilder.CreateTable(
            name: "Processes_Backup",
            columns: table => new
            {
                Id            = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Title         = table.Column<string>(name: "Title", type: "text", nullable: false),
                Content       = table.Column<string>(name: "Content", type: "text", nullable: false),
                MaxCost       = table.Column<decimal>(name: "MaxCost", type: "decimal(18,3)", nullable: false),
                AvgCost       = table.Column<decimal>(name: "AvgCost", type: "decimal(18,3)", nullable: false),
                MinCost       = table.Column<decimal>(name: "MinCost", type: "decimal(18,3)", nullable: false),
                IsDefined     = table.Column<bool>(name: "IsDefined", type: "boolean", nullable: false),
                BPMN          = table.Column<string>(name: "BPMN", type: "text", nullable: true),
                BpmnSVGImg    = table.Column<string>(name: "BpmnSVGImg", type: "text", nullable: true),
                CreateDate    = table.Column<DateTime>(name: "CreateDate", type: "date", nullable: false),
                ChangeDate    = table.Column<DateTime>(name: "ChangeDate", type: "date", nullable: false),
                UserId        = table.Column<int>(name: "UserId", type: "integer", nullable: false),
                FolderId      = table.Column<int>(name: "FolderId", type: "integer", nullable: false),
                IsLongProcess = table.Column<bool>(name: "IsLongProcess", type: "boolean", nullable: false),
                CompanyId     = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_Processes_Backup", x => x.Id));

        // Owner is a required integer, and the constraints below make it the foreign key to
        // Folders. Data and Name are required text, and CompanyId is optional.
        migrationBuilder.CreateTable(
            name: "DataConnections",
            columns: table => new
            {
                Id          = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Name        = table.Column<string>(name: "Name", type: "text", nullable: false),
                Description = table.Column<string>(name: "Description", type: "text", nullable: true),
                Data        = table.Column<string>(name: "Data", type: "text", nullable: false),
                CreateDate  = table.Column<DateTime>(name: "CreateDate", type: "date", nullable: false),
                ChangeDate  = table.Column<DateTime>(name: "ChangeDate", type: "date", nullable: false),
                Owner       = table.Column<int>(name: "Owner", type: "integer", nullable: false),
                CompanyId   = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table =>
            {
                // With a block lambda, both constraint calls run on the same table builder, and EF
                // Core writes the primary key and foreign key into the same CREATE TABLE
                // statement.
                table.PrimaryKey("PK_DataConnections", x => x.Id);
                // Owner references Folders.Id with cascade, so deleting a folder deletes every
                // connection it owns. Folders must already exist, which its earlier CreateTable
                // ensures. A connection with Owner 0 points at the seeded folder whose Id is 0.
                table.ForeignKey(
                    "FK_DataConnections_Folders_Owner",
                    x => x.Owner,
                    "Folders",
                    "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // ProcessId is required, and the constraint below ties it to Processes. TaskMiningCaseId,
        // CompanyId and the text columns are optional. CreateDate and ChangeDate keep the full
        // timestamp.
        migrationBuilder.CreateTable(
            name: "Reports",
            columns: table => new
            {
                Id              = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Title           = table.Column<string>(name: "Title", type: "text", nullable: true),
                IsFinalized     = table.Column<bool>(name: "IsFinalized", type: "boolean", nullable: false),
                Content         = table.Column<string>(name: "Content", type: "text", nullable: true),
                ProcessData     = table.Column<string>(name: "ProcessData", type: "text", nullable: true),
                Description     = table.Column<string>(name: "Description", type: "text", nullable: true),
                CreateDate      = table.Column<DateTimeOffset>(name: "CreateDate", type: "timestamp with time zone", nullable: false),
                ChangeDate      = table.Column<DateTimeOffset>(name: "ChangeDate", type: "timestamp with time zone", nullable: false),
                UserId          = table.Column<int>(name: "UserId", type: "integer", nullable: false),
                FolderId        = table.Column<int>(name: "FolderId", type: "integer", nullable: false),
                ProcessId       = table.Column<int>(name: "ProcessId", type: "integer", nullable: false),
                CompanyId       = table.Column<int>(name: "CompanyId", type: "integer", nullable: true),
                TaskMiningCaseId = table.Column<int>(name: "TaskMiningCaseId", type: "integer", nullable: true)
            },
            constraints: table =>
            {
                // Reports is the parent of most other foreign keys in the file, so its key must
                // exist before ProcessIntegrations, ReportDiagramEvents, Logbooks,
                // ReferenceStudyConfiguration, ReportSteps, Integrations and ProcessInstances are
                // created.
                table.PrimaryKey("PK_Reports", x => x.Id);
                // Deleting a process deletes its reports. Each deleted report then cascades to its
                // ProcessIntegrations, ReportDiagramEvents, Logbooks, ReferenceStudyConfiguration
                // and ReportSteps. Integrations (Restrict) and ProcessInstances (no action) block
                // a report's deletion while they still point at it.
                table.ForeignKey(
                    "FK_Reports_Processes_ProcessId",
                    x => x.ProcessId,
                    "Processes",
                    "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // ProcessId and TaskMiningCaseId are both required, but only ProcessId gets a foreign key.
        // TaskMiningCaseId is checked by nothing, so any integer is accepted.
        migrationBuilder.CreateTable(
            name: "TaskMiningProcessMapConfigs",
            columns: table => new
            {
                Id               = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                ProcessId        = table.Column<int>(name: "ProcessId", type: "integer", nullable: false),
                TaskMiningCaseId = table.Column<int>(name: "TaskMiningCaseId", type: "integer", nullable: false),
                CreateDate       = table.Column<DateTime>(name: "CreateDate", type: "date", nullable: false),
                ChangeDate       = table.Column<DateTime>(name: "ChangeDate", type: "date", nullable: false),
                CompanyId        = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table =>
            {
                // The primary key is declared in the same block as the cascade to Processes below.
                table.PrimaryKey("PK_TaskMiningProcessMapConfigs", x => x.Id);
                // Deleting a process removes its map configs. Nothing references this table, so
                // the cascade stops here.
                table.ForeignKey(
                    "FK_TaskMiningProcessMapConfigs_Processes_ProcessId",
                    x => x.ProcessId,
                    "Processes",
                    "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Four foreign keys are declared below: to CommentFiles, Folders, Comments itself and
        // TaskManageQueues. All sit on nullable columns, so a comment may hang off any of them or
        // none. DocumentId, QuestionId, ProductId and ProjectId are plain integers without a
        // constraint. UserId is required but also not a foreign key.
        migrationBuilder.CreateTable(
            name: "Comments",
            columns: table => new
            {
                Id            = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Review        = table.Column<bool>(name: "Review", type: "boolean", nullable: false),
                IsNotWork     = table.Column<bool>(name: "IsNotWork", type: "boolean", nullable: false),
                Content       = table.Column<string>(name: "Content", type: "text", nullable: true),
                ChangeDate    = table.Column<DateTime>(name: "ChangeDate", type: "date", nullable: false),
                CreateDate    = table.Column<DateTime>(name: "CreateDate", type: "date", nullable: false),
                UserId        = table.Column<int>(name: "UserId", type: "integer", nullable: false),
                FolderId      = table.Column<int>(name: "FolderId", type: "integer", nullable: true),
                CommentFileId = table.Column<int>(name: "CommentFileId", type: "integer", nullable: true),
                DocumentId    = table.Column<int>(name: "DocumentId", type: "integer", nullable: true),
                IsDeleted     = table.Column<bool>(name: "IsDeleted", type: "boolean", nullable: false),
                QuestionId    = table.Column<int>(name: "QuestionId", type: "integer", nullable: true),
                TaskManageQueueId = table.Column<int>(name: "TaskManageQueueId", type: "integer", nullable: true),
                CommentPId    = table.Column<int>(name: "CommentPId", type: "integer", nullable: true),
                ProductId     = table.Column<int>(name: "ProductId", type: "integer", nullable: true),
                ProjectId     = table.Column<int>(name: "ProjectId", type: "integer", nullable: true),
                CompanyId     = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table =>
            {
                // The primary key comes first in the block, and the self-reference below points at
                // this same key.
                table.PrimaryKey("PK_Comments", x => x.Id);
                // No onDelete is given, so EF Core uses ReferentialAction.NoAction. Deleting a
                // CommentFiles row fails while a comment still references it, and setting that
                // comment's CommentFileId to null first releases it. The target column is
                // CommentFileId, the key name CommentFiles uses.
                table.ForeignKey(
                    "FK_Comments_CommentFiles_CommentFileId",
                    x => x.CommentFileId,
                    "CommentFiles",
                    "CommentFileId");
                // Also NO ACTION, unlike the cascade DataConnections uses on Folders. A folder
                // that still has comments cannot be deleted until those comments are removed or
                // their FolderId is set to null.
                table.ForeignKey(
                    "FK_Comments_Folders_FolderId",
                    x => x.FolderId,
                    "Folders",
                    "Id");
                // The self-reference through CommentPId, with Restrict: a comment cannot be
                // deleted while another comment points at it, so replies go first. For example,
                // comment 7 with CommentPId 3 must be deleted, or have its CommentPId set to null,
                // before comment 3. A null CommentPId marks a row that references no other
                // comment.
                table.ForeignKey(
                    "FK_Comments_Comments_CommentPId",
                    x => x.CommentPId,
                    "Comments",
                    "Id",
                    onDelete: ReferentialAction.Restrict);
                // NO ACTION again: a TaskManageQueues row cannot be deleted while a comment points
                // at it through this nullable column.
                table.ForeignKey(
                    "FK_Comments_TaskManageQueues_TaskManageQueueId",
                    x => x.TaskManageQueueId,
                    "TaskManageQueues",
                    "TaskManageQueueId");
            });

        // The member Crmname becomes the column CRMName. CreateDate and ChangeDate are
        // DateTimeOffset, while CreateDateUtc and ChangeDateUtc are DateTime, all stored as
        // timestamp with time zone. ProcessId is required and ReportId optional, and both get
        // foreign keys below.
        migrationBuilder.CreateTable(
            name: "Integrations",
            columns: table => new
            {
                Id               = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Crmname          = table.Column<string>(name: "CRMName", type: "text", nullable: true),
                CreateDate       = table.Column<DateTimeOffset>(name: "CreateDate", type: "timestamp with time zone", nullable: false),
                ChangeDate       = table.Column<DateTimeOffset>(name: "ChangeDate", type: "timestamp with time zone", nullable: false),
                CreateDateUtc    = table.Column<DateTime>(name: "CreateDateUtc", type: "timestamp with time zone", nullable: false),
                ChangeDateUtc    = table.Column<DateTime>(name: "ChangeDateUtc", type: "timestamp with time zone", nullable: false),
                Stage            = table.Column<string>(name: "Stage", type: "text", nullable: true),
                EntityId         = table.Column<string>(name: "EntityId", type: "text", nullable: true),
                ProcessId        = table.Column<int>(name: "ProcessId", type: "integer", nullable: false),
                ReportId         = table.Column<int>(name: "ReportId", type: "integer", nullable: true),
                CompanyId        = table.Column<int>(name: "CompanyId", type: "integer", nullable: true),
                TaskMiningCaseId = table.Column<int>(name: "TaskMiningCaseId", type: "integer", nullable: true)
            },
            constraints: table =>
            {
                // The primary key call is split over two lines but selects Id as usual.
                table.PrimaryKey("PK_Integrations",
                    x => x.Id);
                // Deleting a process deletes its integrations along with its reports, since both
                // tables cascade from Processes.
                table.ForeignKey(
                    "FK_Integrations_Processes_ProcessId",
                    x => x.ProcessId,
                    "Processes",
                    "Id",
                    onDelete: ReferentialAction.Cascade);
                // Restrict on the nullable ReportId: a report that an integration points at cannot
                // be deleted, while a row with ReportId null is not checked at all. To free a
                // report, set ReportId to null on its integrations or delete them first.
                table.ForeignKey(
                    "FK_Integrations_Reports_ReportId",
                    x => x.ReportId,
                    "Reports",
                    "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Id has no identity annotation, so each insert must supply it. CompanyId is NOT NULL
        // here, unlike most tables. The CreateDate and ChangeDate column calls are wrapped over
        // two lines but declare ordinary required timestamp with time zone columns.
        migrationBuilder.CreateTable(
            name: "ProcessInstances",
            columns: table => new
            {
                Id         = table.Column<int>("integer", nullable: false),
                ProcessId  = table.Column<int>(name: "ProcessId", type: "integer", nullable: false),
                ReportId   = table.Column<int>(name: "ReportId", type: "integer", nullable: true),
                CreateDate = table.Column<DateTimeOffset>(name: "CreateDate", type: "timestamp with time zone",
                    nullable: false),
                ChangeDate = table.Column<DateTimeOffset>(name: "ChangeDate", type: "timestamp with time zone",
                    nullable: false),
                CompanyId  = table.Column<int>(name: "CompanyId", type: "integer", nullable: false)
            },
            constraints: table =>
            {
                // The primary key is declared in the same block as the two foreign keys below.
                table.PrimaryKey("PK_ProcessInstances", x => x.Id);
                // Cascades from Processes, so an instance is deleted with its process.
                table.ForeignKey(
                    "FK_ProcessInstances_Processes_ProcessId",
                    x => x.ProcessId,
                    "Processes",
                    "Id",
                    onDelete: ReferentialAction.Cascade);
                // No onDelete, so NO ACTION: a report with instances pointing at it cannot be
                // deleted, while instances with ReportId null are not checked.
                table.ForeignKey(
                    "FK_ProcessInstances_Reports_ReportId",
                    x => x.ReportId,
                    "Reports",
                    "Id");
            });

        // ReportId is required, so every row belongs to a report and goes with it through the
        // cascade below. TemplateSvg maps to the column TemplateSVG, as in
        // ProcessIntegrationDatas. IntegrationId is a plain required integer with no foreign key.
        migrationBuilder.CreateTable(
            name: "ProcessIntegrations",
            columns: table => new
            {
                ProcessIntegrationId = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                Title                = table.Column<string>(name: "Title", type: "text", nullable: true),
                Key                  = table.Column<string>(name: "Key", type: "text", nullable: true),
                Data                 = table.Column<string>(name: "Data", type: "text", nullable: true),
                Type                 = table.Column<int>(name: "Type", type: "integer", nullable: false),
                IntegrationId        = table.Column<int>(name: "IntegrationId", type: "integer", nullable: false),
                ReportId             = table.Column<int>(name: "ReportId", type: "integer", nullable: false),
                IsCloud              = table.Column<bool>(name: "IsCloud", type: "boolean", nullable: false),
                TemplateSvg          = table.Column<string>(name: "TemplateSVG", type: "text", nullable: true),
                TemplateMermaid      = table.Column<string>(name: "TemplateMermaid", type: "text", nullable: true)
            },
            constraints: table =>
            {
                // The key is ProcessIntegrationId, not Id, so the lambda selects that member.
                table.PrimaryKey("PK_ProcessIntegrations", x => x.ProcessIntegrationId);
                // Deleting a report deletes its ProcessIntegrations rows.
                table.ForeignKey(
                    "FK_ProcessIntegrations_Reports_ReportId",
                    x => x.ReportId,
                    "Reports",
                    "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Hands the builder to ProcessProject; its operations run here, after Reports and
        // everything before it have been created. The CreateIndex steps later name
        // ProcessProjectSteps, ProcessProjectThreads and ProcessProjectsComponents, and of the
        // steps before them only these OnSetupModel calls can have created those tables.
        WelveLia.Domain.Entities.ProcessProjects.ProcessProject.OnSetupModel(migrationBuilder);

        // Called after ProcessProject and before ProcessThread. Its operations run in that
        // position, so anything they reference must already exist by then.
        WelveLia.Domain.Entities.ProcessProjects.ProcessProjectStep
            .OnSetupModel(migrationBuilder);

        // The third of the ProcessProjects calls. Down later drops ProcessProjectThreads,
        // ProcessProjectSteps and ProcessProjects by name.
        WelveLia.Domain.Entities.ProcessProjects.ProcessThread.OnSetupModel(migrationBuilder);
        
        // ReportId is required, and the unique index created later allows at most one row per
        // report. GanttMinDate, GanttMaxDate and the other numeric columns use numeric without
        // precision, so they keep every digit given, for example 12.3456789, unlike the
        // decimal(18,3) columns, which round to three places. EventsLocked is the only other
        // required column.
        migrationBuilder.CreateTable(
            name: "ReportDiagramEvents",
            columns: table => new
            {
                Id                    = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                ReportId              = table.Column<int>(name: "ReportId", type: "integer", nullable: false),
                AreaWidth             = table.Column<int>(name: "AreaWidth", type: "integer", nullable: true),
                AreaHeight            = table.Column<int>(name: "AreaHeight", type: "integer", nullable: true),
                EventPanelX           = table.Column<decimal>(name: "EventPanelX", type: "numeric", nullable: true),
                EventPanelY           = table.Column<decimal>(name: "EventPanelY", type: "numeric", nullable: true),
                EventsLocked          = table.Column<bool>(name: "EventsLocked", type: "boolean", nullable: false),
                GanttZoom             = table.Column<int>(name: "GanttZoom", type: "integer", nullable: true),
                GanttOverlapThreshold = table.Column<int>(name: "GanttOverlapThreshold", type: "integer", nullable: true),
                GanttOverlapThresholdPercentage = table.Column<decimal>(name: "GanttOverlapThresholdPercentage", type: "numeric", nullable: true),
                GanttMinDate          = table.Column<decimal>(name: "GanttMinDate", type: "numeric", nullable: true),
                GanttMaxDate          = table.Column<decimal>(name: "GanttMaxDate", type: "numeric", nullable: true),
                GanttMinDuration      = table.Column<decimal>(name: "GanttMinDuration", type: "numeric", nullable: true),
                GanttMaxDuration      = table.Column<decimal>(name: "GanttMaxDuration", type: "numeric", nullable: true)
            },
            constraints: table =>
            {
                // The primary key is declared in the same block as the cascade to Reports.
                table.PrimaryKey("PK_ReportDiagramEvents", x => x.Id);
                // Deleting a report deletes its single diagram-events row.
                table.ForeignKey(
                    "FK_ReportDiagramEvents_Reports_ReportId",
                    x => x.ReportId,
                    "Reports",
                    "Id",
                    onDelete: ReferentialAction.Cascade);
            });
        // ── Logbook ──────────────────────────────────────────────────────────
        migrationBuilder.CreateTable(
            name: "Logbooks",
            columns: table => new
            {
                Id        = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                ReportId  = table.Column<int>(name: "ReportId", type: "integer", nullable: false),
                LogDate   = table.Column<DateTime>(name: "LogDate", type: "date", nullable: false),
                CompanyId = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table =>
            {
                // ReportId is required and LogDate is date-only. Nothing makes ReportId unique, so
                // a report may have several logbooks.
                table.PrimaryKey("PK_Logbooks", x => x.Id);
                // Deleting a report deletes its logbooks. Each deleted logbook then cascades to
                // LogbookEntries and LogbookSettings, so one report delete can remove three levels
                // of rows.
                table.ForeignKey(
                    "FK_Logbooks_Reports_ReportId",
                    x => x.ReportId,
                    "Reports",
                    "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // CaseId is text here, unlike the integer CaseId in Folders. ActivityName, StartDate and
        // Component are all required. StartDate is a date, so entries on one day share a
        // StartDate.
        migrationBuilder.CreateTable(
            name: "LogbookEntries",
            columns: table => new
            {
                Id        = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                LogbookId = table.Column<int>(name: "LogbookId", type: "integer", nullable: false),
                CaseId    = table.Column<string>(name: "CaseId", type: "text", nullable: false),
                ActivityName = table.Column<string>(name: "ActivityName", type: "text", nullable: false),
                StartDate    = table.Column<DateTime>(name: "StartDate", type: "date", nullable: false),
                Component    = table.Column<string>(name: "Component", type: "text", nullable: false),
                CompanyId    = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table =>
            {
                // The primary key is declared in the same block as the cascade to Logbooks.
                table.PrimaryKey("PK_LogbookEntries", x => x.Id);
                // Entries are deleted with their logbook. Logbooks must be created before this
                // table, which the order above ensures.
                table.ForeignKey(
                    "FK_LogbookEntries_Logbooks_LogbookId",
                    x => x.LogbookId,
                    "Logbooks",
                    "Id",
                    onDelete: ReferentialAction.Cascade);
            });


        // StartLine and EndLine are required integers with no check that StartLine is not greater
        // than EndLine. Nothing makes LogbookId unique, so a logbook may have several settings
        // rows. Delimiter is nullable text.
        migrationBuilder.CreateTable(
            name: "LogbookSettings",
            columns: table => new
            {
                Id        = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                LogbookId = table.Column<int>(name: "LogbookId", type: "integer", nullable: false),
                Delimiter = table.Column<string>(name: "Delimiter", type: "text", nullable: true),
                StartLine = table.Column<int>(name: "StartLine", type: "integer", nullable: false),
                EndLine   = table.Column<int>(name: "EndLine", type: "integer", nullable: false),
                CompanyId = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table =>
            {
                // The primary key is declared in the same block as the cascade to Logbooks.
                table.PrimaryKey("PK_LogbookSettings", x => x.Id);
                // Settings are deleted with their logbook, just as entries are.
                table.ForeignKey(
                    "FK_LogbookSettings_Logbooks_LogbookId",
                    x => x.LogbookId,
                    "Logbooks",
                    "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Queues the ProcessProjectsComponent operations after the Logbook tables and before
        // ReferenceStudyConfiguration. The index on ProcessProjectsComponents.ProcessProjectId
        // below needs that table to exist by then.
        WelveLia.Domain.Entities.ProcessProjects.ProcessProjectsComponent
            .OnSetupModel(migrationBuilder);

        // ReportId is required, and the cascade below ties it to Reports. ReportSteps can point at
        // these rows through a nullable ReferenceStudyConfigurationId.
        migrationBuilder.CreateTable(
            name: "ReferenceStudyConfiguration",
            columns: table => new
            {
                Id         = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                ReportId   = table.Column<int>(name: "ReportId", type: "integer", nullable: false),
                CreateDate = table.Column<DateTime>(name: "CreateDate", type: "date", nullable: false),
                ChangeDate = table.Column<DateTime>(name: "ChangeDate", type: "date", nullable: false),
                CompanyId  = table.Column<int>(name: "CompanyId", type: "integer", nullable: true)
            },
            constraints: table =>
            {
                // The primary key is declared in the same block as the cascade to Reports.
                table.PrimaryKey("PK_ReferenceStudyConfiguration", x => x.Id);
                // Deleting a report deletes its reference configurations. ReportSteps rows of the
                // same report are deleted through their own cascade.
                table.ForeignKey(
                    "FK_ReferenceStudyConfiguration_Reports_ReportId",
                    x => x.ReportId,
                    "Reports",
                    "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // EF Core quotes every identifier for PostgreSQL, so the column Order is safe to create
        // even though ORDER is an SQL keyword. Raw SQL must write it as "Order". Name,
        // Description, ProcessStep and ProcessGateway are required text. ParentId is a plain
        // nullable integer, and IsStart and IsEnd are required flags.
        migrationBuilder.CreateTable(
            name: "ReportSteps",
            columns: table => new
            {
                Id               = table.Column<int>("integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy",
                        NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                ReportId         = table.Column<int>(name: "ReportId", type: "integer", nullable: false),
                Name             = table.Column<string>(name: "Name", type: "text", nullable: false),
                Description      = table.Column<string>(name: "Description", type: "text", nullable: false),
                Order            = table.Column<int>(name: "Order", type: "integer", nullable: false),
                ParentId         = table.Column<int>(name: "ParentId", type: "integer", nullable: true),
                CreateDate       = table.Column<DateTime>(name: "CreateDate", type: "date", nullable: false),
                ChangeDate       = table.Column<DateTime>(name: "ChangeDate", type: "date", nullable: false),
                ProcessStep      = table.Column<string>(name: "ProcessStep", type: "text", nullable: false),
                ProcessGateway   = table.Column<string>(name: "ProcessGateway", type: "text", nullable: false),
                IsStart          = table.Column<bool>(name: "IsStart", type: "boolean", nullable: false),
                IsEnd            = table.Column<bool>(name: "IsEnd", type: "boolean", nullable: false),
                Media            = table.Column<string>(name: "Media", type: "text", nullable: true),
                CompanyId        = table.Column<int>(name: "CompanyId", type: "integer", nullable: true),
                ReferenceStudyConfigurationId = table.Column<int>(name: "ReferenceStudyConfigurationId", type: "integer",
                    nullable: true)
            },
            constraints: table =>
            {
                // The primary key call is split over two lines but selects Id as usual.
                table.PrimaryKey("PK_ReportSteps",
                    x => x.Id);
                // Nullable and with no delete rule: a configuration cannot be deleted on its own
                // while a step still points at it. The constraint's name is long but PostgreSQL
                // shortens identifiers only beyond 63 bytes, and this one stays under that.
                table.ForeignKey(
                    "FK_ReportSteps_ReferenceStudyConfiguration_ReferenceStudyConfigurationId",
                    x => x.ReferenceStudyConfigurationId,
                    "ReferenceStudyConfiguration",
                    "Id");
                // Steps are deleted with their report, independently of the configuration link
                // above.
                table.ForeignKey(
                    "FK_ReportSteps_Reports_ReportId",
                    x => x.ReportId,
                    "Reports",
                    "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // PostgreSQL indexes every primary key automatically but no foreign key column, so this
        // index and the ones after it serve lookups by parent id and the checks made when a parent
        // row is deleted. Every index in this list except the one on ReportDiagramEvents is
        // non-unique, so one parent may have many rows.
        migrationBuilder.CreateIndex(
            name: "IX_Comments_CommentFileId",
            table: "Comments",
            column: "CommentFileId");

        // Supports the self-reference: finding the replies of a comment, and the Restrict check
        // when a comment is deleted, both look rows up by CommentPId.
        migrationBuilder.CreateIndex(
            name: "IX_Comments_CommentPId",
            table: "Comments",
            column: "CommentPId");

        // Lets the NO ACTION check on a folder delete find the comments with that FolderId without
        // scanning Comments.
        migrationBuilder.CreateIndex(
            name: "IX_Comments_FolderId",
            table: "Comments",
            column: "FolderId");

        // Lets the NO ACTION check on a queue delete find the comments with that TaskManageQueueId
        // without scanning Comments.
        migrationBuilder.CreateIndex(
            name: "IX_Comments_TaskManageQueueId",
            table: "Comments",
            column: "TaskManageQueueId");

        // Serves the cascade from Folders, which looks up connections by Owner.
        migrationBuilder.CreateIndex(
            name: "IX_DataConnections_Owner",
            table: "DataConnections",
            column: "Owner");

        // Serves the cascade from Processes into Integrations.
        migrationBuilder.CreateIndex(
            name: "IX_Integrations_ProcessId",
            table: "Integrations",
            column: "ProcessId");

        // Serves the Restrict check from Reports into Integrations.
        migrationBuilder.CreateIndex(
            name: "IX_Integrations_ReportId",
            table: "Integrations",
            column: "ReportId");

        // Serves the cascade from Logbooks into LogbookEntries.
        migrationBuilder.CreateIndex(
            name: "IX_LogbookEntries_LogbookId",
            table: "LogbookEntries",
            column: "LogbookId");

        // Serves the cascade from Logbooks into LogbookSettings.
        migrationBuilder.CreateIndex(
            name: "IX_LogbookSettings_LogbookId",
            table: "LogbookSettings",
            column: "LogbookId");

        // Serves the cascade from Processes into ProcessInstances.
        migrationBuilder.CreateIndex(
            name: "IX_ProcessInstances_ProcessId",
            table: "ProcessInstances",
            column: "ProcessId");

        // Serves the NO ACTION check from Reports into ProcessInstances.
        migrationBuilder.CreateIndex(
            name: "IX_ProcessInstances_ReportId",
            table: "ProcessInstances",
            column: "ReportId");

        // Serves the cascade from Reports into ProcessIntegrations.
        migrationBuilder.CreateIndex(
            name: "IX_ProcessIntegrations_ReportId",
            table: "ProcessIntegrations",
            column: "ReportId");

        // ProcessProjectsComponents is not created by any CreateTable in this method; of the steps
        // before it, only the OnSetupModel calls can have made it. This index fails if that table
        // or its ProcessProjectId column is absent.
        migrationBuilder.CreateIndex(
            name: "IX_ProcessProjectsComponents_ProcessProjectId",
            table: "ProcessProjectsComponents",
            column: "ProcessProjectId");

        // Like the one above, this index needs ProcessProjectSteps and its ProcessProjectId column
        // to exist already.
        migrationBuilder.CreateIndex(
            name: "IX_ProcessProjectSteps_ProcessProjectId",
            table: "ProcessProjectSteps",
            column: "ProcessProjectId");

        // A second index on ProcessProjectSteps, for ProcessThreadId, so steps can be looked up by
        // thread as well as by project.
        migrationBuilder.CreateIndex(
            name: "IX_ProcessProjectSteps_ProcessThreadId",
            table: "ProcessProjectSteps",
            column: "ProcessThreadId");

        // Needs the ProcessProjectThreads table, which the OnSetupModel calls above are the only
        // possible source of.
        migrationBuilder.CreateIndex(
            name: "IX_ProcessProjectThreads_ProcessProjectId",
            table: "ProcessProjectThreads",
            column: "ProcessProjectId");

        // Serves the cascade from Reports into ReferenceStudyConfiguration.
        migrationBuilder.CreateIndex(
            name: "IX_ReferenceStudyConfiguration_ReportId",
            table: "ReferenceStudyConfiguration",
            column: "ReportId");

        // unique: true allows at most one ReportDiagramEvents row per report. A second insert with
        // the same ReportId, say 5, fails with a unique violation.
        migrationBuilder.CreateIndex(
            name: "IX_ReportDiagramEvents_ReportId",
            table: "ReportDiagramEvents",
            column: "ReportId",
            unique: true);

        // Serves the cascade from Processes into Reports.
        migrationBuilder.CreateIndex(
            name: "IX_Reports_ProcessId",
            table: "Reports",
            column: "ProcessId");

        // Serves the NO ACTION check when a ReferenceStudyConfiguration row is deleted.
        migrationBuilder.CreateIndex(
            name: "IX_ReportSteps_ReferenceStudyConfigurationId",
            table: "ReportSteps",
            column: "ReferenceStudyConfigurationId");

        // Serves the cascade from Reports into ReportSteps.
        migrationBuilder.CreateIndex(
            name: "IX_ReportSteps_ReportId",
            table: "ReportSteps",
            column: "ReportId");

        // Serves the cascade from Processes into TaskMiningProcessMapConfigs.
        migrationBuilder.CreateIndex(
            name: "IX_TaskMiningProcessMapConfigs_ProcessId",
            table: "TaskMiningProcessMapConfigs",
            column: "ProcessId");

        // A two-dimensional object array inserts one row per inner brace group, matched to the
        // columns by position. Here that gives five rows, with Level 0 for Owner up to 4 for
        // Reader. Because the Id column is IDENTITY BY DEFAULT, the explicit Ids 1 to 5 are
        // accepted.
        migrationBuilder.InsertData(
            table: "AccessLevels",
            columns: new[] { "Id", "Level", "Name", "NameCode" },
            values: new object[,]
            {
                { 1, 0, "Owner", "Owner" },
                { 2, 1, "Co_Author", "Co_Author" },
                { 3, 2, "Editor", "Editor" },
                { 4, 3, "Writer", "Writer" },
                { 5, 4, "Reader", "Reader" }
            });

        // Inserts eight rows whose Key values are the placeholder names, each with Type Text and a
        // one-line Description.
        migrationBuilder.InsertData(
            table: "EmailTemplateArguments",
            columns: new[] { "Id", "Description", "Key", "Type" },
            values: new object[,]
            {
                { 1, "Contains a user's first name", "FIRST_NAME", "Text" },
                { 2, "Contains a user's last name", "LAST_NAME", "Text" },
                { 3, "Contains a user name", "USER_NAME", "Text" },
                { 4, "Contains a title date", "DATE", "Text" },
                { 5, "Contains a unique token", "TOKEN", "Text" },
                { 6, "Contains a account link", "LINK", "Text" },
                { 7, "Contains a case status", "STATUS", "Text" },
                { 8, "Contains a message", "MSG", "Text" }
            });

        // A one-dimensional object array inserts a single row with 18 values matched to the 18
        // listed columns. Id is 0, below PostgreSQL's default identity start of 1. The three
        // DateTime values carry times and ticks, but the columns are date, so only the day is
        // stored. Columns left out, such as FolderTypeId, FileTag, ProductId and PrettyCaseId,
        // become null. The raw SQL at the end of Up looks up Folders Ids 1 to 9. On a database
        // holding only this row, its EXISTS finds nothing and the DO block returns before
        // inserting.
        migrationBuilder.InsertData(
            table: "Folders",
            columns: new[]
            {
                "Id", "ChangeDate", "CompanyId", "CreateDate", "CustomerId", "DateEnd", "DateStart",
                "Document",
                "EstimateTime", "IsArchive", "IsDeleted", "IsOpenFolder", "Name", "ParentId", "Path",
                "CaseId", "FolderOwnerId", "UserId"
            },
            values: new object[]
            {
                0, new DateTime(2012, 9, 13, 11, 43, 13, 327, DateTimeKind.Utc).AddTicks(7970), null,
                new DateTime(2012, 9, 13, 11, 43, 13, 324, DateTimeKind.Utc).AddTicks(460), 0, null,
                new DateTime(2012, 9, 13, 11, 43, 13, 327, DateTimeKind.Utc).AddTicks(7690), null, null,
                false, false,
                false, "Local Host", null, "Local Host", null, 0, 0
            });

        // Inserts 14 rows, Ids 1 to 14. Some Name values, such as those for Ids 9, 12, 13 and 14,
        // end in a space and are stored exactly so, so an equality lookup must include that space.
        migrationBuilder.InsertData(
            table: "FolderTypes",
            columns: new[] { "Id", "Description", "Name" },
            values: new object[,]
            {
                { 1, "Name", "Project" },
                { 2, "Description", "Title" },
                { 3, "Identification", "VersionId" },
                { 4, "Client name or title", "ClientName" },
                { 5, "Status", "Status" },
                { 6, "Date Start", "DateStart" },
                { 7, "Date Started", "DateEnd" },
                { 8, "Percent %", "Progress" },
                { 9, "Cost", "Cost " },
                { 10, "email address", "Contacts" },
                { 11, "File", "File" },
                { 12, "Item", "Item " },
                { 13, "Script", "Script " },
                { 14, "Semicolon", "DataPoint " }
            });

        // Inserts one row. The 38 column names and 38 values pair up by position, and the column
        // list is not in table order. Tracing it: GrantId 1, AccessAINews, AccessCreateMap,
        // AccessTextAnalysis, AccessTextSimilarity, AccessViewMap and every CreateAccess… flag
        // true. Every provider flag, AccessCreateProcess and AccessEditProcess are false.
        // CompanyId, CustomerId, every key, model, URL and the proxy are null. FileSizeLimit and
        // StorageSizeLimit are 10000000L each.
        migrationBuilder.InsertData(
            table: "Grants",
            columns: new[]
            {
                "GrantId", "AccessAINews", "AccessCreateMap", "AccessGroq", "AccessLMStudioAI", "AccessLangServer",
                "AccessMistralAI", "AccessOpenAI",
                "AccessOpenRouter", "AccessTextAnalysis", "AccessTextSimilarity", "AccessViewMap", "CompanyId",
                "CreateAccessComments",
                "CreateAccessCreateEditDocument", "CreateAccessCreateEditFolder", "CreateAccessManageTasks",
                "CreateAccessOpenEditDocument",
                "CreateAccessOpenEditFolder", "CreateAccessRunSimulation", "CustomerId",
                "FileSizeLimit", "GroqKey", "GroqModel", "LMStudioModel", "LMStudioURL", "LangServerKey",
                "LangServerModel",
                "MistralAIKey", "MistralAIModel", "OpenAIKey", "OpenAIModel", "OpenRouterKey", "OpenRouterModel",
                "ProxyServerURL",
                "StorageSizeLimit", "AccessCreateProcess", "AccessEditProcess"
            },
            values: new object[]
            {
                1, true, true, false, false, false,
                false, false, false, true, true, true, null, true, true,
                true, true, true, true, true, null,
                10000000L, null, null, null, null, null, null, null, null, null, null, null, null, null,
                10000000L, false, false
            });

        // Inserts five rows. The @ strings are verbatim, so their line breaks and leading spaces
        // are stored in Content exactly as they appear in the source. Each DateTime has
        // DateTimeKind.Utc, but Date is a date column and keeps only the day.
        migrationBuilder.InsertData(
            table: "NewsLogs",
            columns: new[] { "Id", "Content", "Date" },
            values: new object[,]
            {
                {
                    1, @"There are 700 million weekly people on ChatGPT, with over one million business customers.
                      We’re developing and releasing a model that performs at a very high level on multiple hard
                      math and science competitions, including the 2025 International Mathematical Olympiad.", new DateTime(2025, 8, 17, 22, 0, 0, 0,
                        DateTimeKind.Utc)
                },
                {
                    2, @"We just launched GPT-5-Codex — a version of GPT‑5 further optimized for agentic coding in Codex. It’s
                      available in the Codex CLI, IDE extension, web, mobile, and code reviews in GitHub (opt-in).
                      For more information, visit the Codex website.", new DateTime(2025, 8, 17, 22, 0, 0, 0,
                        DateTimeKind.Utc)
                },
                {
                    3, @"Better prompts for GPT-5 based on terminal behavior Move closer to “vibe coding” by minimizing
                      review and usage burden. We’re working on:
                      Tests and docs going stale after a change - Inefficient and potentially unsafe command execution
                      A/B testing our prompts to further improve Codex’s behavior", new DateTime(2025, 8, 17, 22, 0, 0, 0,
                        DateTimeKind.Utc)
                },
                {
                    4, @"Gradually fade a PNG to transparent in JavaScript
                      JavaScript doesn’t come with a way to fade out an image, since a PNG can contain transparency. The
                      way you can fix this is to divide the image into horizontal bands.", new DateTime(2025, 8, 15, 17, 43, 0, 0,
                        DateTimeKind.Utc)
                },
                {
                    5, @"Move closer to “vibe coding” by minimizing
                  review and usage burden. We’re working on:
                  Tests and docs going stale after a change - Inefficient and potentially unsafe command execution
                  A/B testing our prompts to further improve Codex’s behavior", new DateTime(2025, 8, 15, 17, 43, 0, 0,
                        DateTimeKind.Utc)
                }
            });

        // Inserts five rows. Each Title carries numbered placeholders: Comment_New has three, {0},
        // {1} and {2}, and the other four have one, so whatever fills them needs that many values
        // in that order.
        migrationBuilder.InsertData(
            table: "NotificationDefaultTypes",
            columns: new[] { "Id", "IsActive", "Operation", "Title" },
            values: new object[,]
            {
                {
                    1, true, "Integrations_Converted",
                    "Phrase '{0}' has been converted into an integration in the product"
                },
                {
                    2, true, "Import_Success", "New file '{0}' has been successfully imported in the product"
                },
                { 3, true, "Comment_New", "Comment '{0}' created in {1} '{2}'." },
                {
                    4, true, "Process_ReportConverted",
                    "File for phrase '{0}' converted to report type from the product"
                },
                { 5, true, "Simulation_QueueComplete", "File '{0}' simulation complete" }
            });

         // Inserts five rows, all with CompanyId null and every Value stored as text, including
         // the number 0.002 for outlier. Names are all lower case, so an exact-match lookup must
         // use that case.
         migrationBuilder.InsertData(
            table: "Parameters",
            columns: new[] { "Id", "CompanyId", "Description", "Name", "Value" },
            values: new object[,]
            {
                { 1, null, "Default parameter for displaying data in diagram", "data", "frequency" },
                {
                    2, null,
                    "Default parameter for analysing data uniqueness ('instances' of data value) or value count (number of rows)",
                    "datamode", "instances"
                },
                { 3, null, "Parameter for forcing AI results for individual activities", "outlier", "0.002" },
                {
                    4, null, "Default parameter for Spells process mapping process time calculation method",
                    "sm_transition", "mean"
                },
                {
                    5, null,
                    "Process map priority parameter for seeing the maximum or minimum number of count within Ndr",
                    "sm_freq", "high"
                }
            });

        // Inserts eleven rows in which Id and Module both run from 1 to 11, Description is built
        // from a fixed prefix plus a module word, and AllowAnalytics and AllowErrorsLog are false.
        migrationBuilder.InsertData(
            table: "PermissionCompaniesDefault",
            columns: new[] { "Id", "AllowAnalytics", "AllowErrorsLog", "Description", "Module" },
            values: new object[,]
            {
                { 1, false, false, "PermissionCompaniesDefault_Case", 1 },
                { 2, false, false, "PermissionCompaniesDefault_Report", 2 },
                { 3, false, false, "PermissionCompaniesDefault_Process", 3 },
                { 4, false, false, "PermissionCompaniesDefault_Document", 4 },
                { 5, false, false, "PermissionCompaniesDefault_FileInProgress", 5 },
                { 6, false, false, "PermissionCompaniesDefault_CanvasWorkspace", 6 },
                { 7, false, false, "PermissionCompaniesDefault_Chat", 7 },
                { 8, false, false, "PermissionCompaniesDefault_Comment", 8 },
                { 9, false, false, "PermissionCompaniesDefault_Forum", 9 },
                { 10, false, false, "PermissionCompaniesDefault_Task", 10 },
                { 11, false, false, "PermissionCompaniesDefault_TaskMining", 11 }
            });

         // Placed among the seed steps, so whatever this call adds runs after every table above
         // exists and before the RoleAccessSettings seed. Down later drops a Prefixes table by
         // name.
         WelveLia.Domain.Entities.ProductPrefix.Prefix.OnSetupModel(migrationBuilder);

        // Inserts twelve rows: Ids 1 to 6 give each Action to the System_Administrator role string
        // with every limit 0, and Ids 7 to 12 repeat the same six Action values for Blocked_access
        // with FileCount 100, FileSize 10000000m and TreeStorage 1000. The m suffix makes the size
        // a decimal, which matches the decimal(18,3) column.
        migrationBuilder.InsertData(
            table: "RoleAccessSettings",
            columns: new[]
            {
                "RoleAccessSettingId", "AIGrantConfigurationId", "Action", "CompanyId", "FileCount",
                "FileSize", "Role", "TreeStorage"
            },
            values: new object[,]
            {
                {
                    1, null, "OpenAI", null, 0, 0m, "User System_Administrator",
                    0
                },
                { 2, null, "LangServer", null, 0, 0m, "User System_Administrator", 0 },
                { 3, null, "LMStudio", null, 0, 0m, "User System_Administrator", 0 },
                { 4, null, "Groq", null, 0, 0m, "User System_Administrator", 0 },
                { 5, null, "OpenRouter", null, 0, 0m, "User System_Administrator", 0 },
                { 6, null, "MistralAI", null, 0, 0m, "User System_Administrator", 0 },
                {
                    7, null, "OpenAI", null, 100, 10000000m, "User Blocked_access",
                    1000
                },
                { 8, null, "LangServer", null, 100, 10000000m, "User Blocked_access", 1000 },
                { 9, null, "LMStudio", null, 100, 10000000m, "User Blocked_access", 1000 },
                { 10, null, "Groq", null, 100, 10000000m, "User Blocked_access", 1000 },
                { 11, null, "OpenRouter", null, 100, 10000000m, "User Blocked_access", 1000 },
                { 12, null, "MistralAI", null, 100, 10000000m, "User Blocked_access", 1000 }
            });

        // Inserts seven rows whose Name and Description are equal and whose ParentGroupId equals
        // the row's Id, from 1 for CreateCase to 7 for CreateQuery. SecurityGroupId stays null in
        // each.
        migrationBuilder.InsertData(
            table: "SecuritySubGroup",
            columns: new[] { "Id", "Description", "Name", "ParentGroupId", "SecurityGroupId" },
            values: new object[,]
            {
                { 1, "CreateCase", "CreateCase", 1, null },
                { 2, "CreateReport", "CreateReport", 2, null },
                { 3, "CreateProcess", "CreateProcess", 3, null },
                { 4, "CreateDocument", "CreateDocument", 4, null },
                { 5, "AddFileInProgress", "AddFileInProgress", 5, null },
                { 6, "CreateWorkspace", "CreateWorkspace", 6, null },
                { 7, "CreateQuery", "CreateQuery", 7, null }
            });

           // This uses raw SQL instead of InsertData because the rows take their Id from the
           // identity column and their values from queries on Folders. Doubled quotes in the
           // verbatim string become double quotes in SQL, and they keep the mixed-case names EF
           // created; unquoted names would be folded to lowercase. The values list is MaxCost,
           // MinCost, AvgCost, so 10000, 0, 1000 gives Max 10000, Min 0, Avg 1000. NOW() returns
           // the start time of the current transaction, so rows in one transaction share it, and
           // the date columns keep only the day in the session time zone. The DO block is
           // anonymous PL/pgSQL so the lookups can be held in variables. SELECT INTO without
           // STRICT leaves a variable NULL when no row matches, and UserId and FolderId are NOT
           // NULL, so the rows are inserted only when their lookups find a row.
           migrationBuilder.Sql(@"
                -- Перша вставка
                INSERT INTO ""Processes""
                (""Title"", ""Content"", ""MaxCost"", ""MinCost"", ""AvgCost"", ""CreateDate"", ""ChangeDate"",
                ""IsDefined"", ""UserId"", ""FolderId"", ""IsLongProcess"", ""CompanyId"", ""IsLocked"", ""UseTemplateForAI"")
                SELECT
                'Custom Process-1', 
                 '#### -Method Of Improvement
   ![Method of improvement map](https://media.example/files/190800/0/9912_default_221004.png)',
                 10000, 0, 1000, (SELECT NOW()), (SELECT NOW()), FALSE, 
                 (SELECT ""UserId"" FROM ""Folders"" WHERE ""Id"" = 1), 
                 (SELECT ""Id"" FROM ""Folders"" WHERE ""Id"" = 1), FALSE, NULL, FALSE, FALSE
                 WHERE EXISTS (SELECT 1 FROM ""Folders"" WHERE ""Id"" = 1);

                DO $$ 
                DECLARE
                    v_id1 INT;
                    v_id2 INT;
                    v_id3 INT;
                    v_id4 INT;
                    v_id5 INT;
                    v_id6 INT;
                    v_id7 INT;
                    v_id8 INT;
                    v_id9 INT;
                BEGIN
                    SELECT ""Id"" INTO v_id1 FROM ""Folders"" WHERE ""Id"" = 1;
                    SELECT ""Id"" INTO v_id2 FROM ""Folders"" WHERE ""Id"" = 2;
                    SELECT ""Id"" INTO v_id3 FROM ""Folders"" WHERE ""Id"" = 3;
                    SELECT ""Id"" INTO v_id4 FROM ""Folders"" WHERE ""Id"" = 4;
                    SELECT ""Id"" INTO v_id5 FROM ""Folders"" WHERE ""Id"" = 5;
                    SELECT ""Id"" INTO v_id6 FROM ""Folders"" WHERE ""Id"" = 6;
                    SELECT ""Id"" INTO v_id7 FROM ""Folders"" WHERE ""Id"" = 7;
                    SELECT ""Id"" INTO v_id8 FROM ""Folders"" WHERE ""Id"" = 8;
                    SELECT ""Id"" INTO v_id9 FROM ""Folders"" WHERE ""Id"" = 9;

                    IF v_id1 IS NULL OR v_id2 IS NULL OR v_id3 IS NULL OR v_id4 IS NULL OR v_id5 IS NULL
                        OR v_id6 IS NULL OR v_id7 IS NULL OR v_id8 IS NULL OR v_id9 IS NULL THEN
                        RETURN;
                    END IF;

                    INSERT INTO ""Processes"" (""IsLocked"", ""UseTemplateForAI"", ""Title"", ""Content"", ""MaxCost"", ""MinCost"", ""AvgCost"", ""CreateDate"", ""ChangeDate"", ""IsDefined"", ""UserId"", ""FolderId"", ""IsLongProcess"", ""CompanyId"")
                    VALUES (FALSE, FALSE, 'Custom Process-2', 
                            '', 
                            10000, 
                            0, 
                            1000, 
                            NOW(), 
                            NOW(), 
                            FALSE, 
                            v_id1, 
                            v_id2, 
                            FALSE,
                            NULL);

                    INSERT INTO ""Processes"" (""IsLocked"", ""UseTemplateForAI"", ""Title"", ""Content"", ""MaxCost"", ""MinCost"", ""AvgCost"", ""CreateDate"", ""ChangeDate"", ""IsDefined"", ""UserId"", ""FolderId"", ""IsLongProcess"", ""CompanyId"")
                    VALUES (FALSE, FALSE, 'Custom Process-3', 
                            '', 
                            10000, 
                            0, 
                            1000, 
                            NOW(), 
                            NOW(), 
                            FALSE, 
                            v_id3, 
                            v_id4, 
                            FALSE,
                            NULL);

                    INSERT INTO ""Processes"" (""IsLocked"", ""UseTemplateForAI"", ""Title"", ""Content"", ""MaxCost"", ""MinCost"", ""AvgCost"", ""CreateDate"", ""ChangeDate"", ""IsDefined"", ""UserId"", ""FolderId"", ""IsLongProcess"", ""CompanyId"")
                    VALUES (FALSE, FALSE, 'Custom Process-4', 
                            '', 
                            10000, 
                            0, 
                            1000, 
                            NOW(), 
                            NOW(), 
                            FALSE, 
                            v_id5, 
                            v_id6, 
                            FALSE, 
                            NULL);


                    INSERT INTO ""Processes"" (""IsLocked"", ""UseTemplateForAI"", ""Title"", ""Content"", ""MaxCost"", ""MinCost"", ""AvgCost"", ""CreateDate"", ""ChangeDate"", ""IsDefined"", ""UserId"", ""FolderId"", ""IsLongProcess"", ""CompanyId"")
                    VALUES (FALSE, FALSE, 'Custom Process-5', 
                            '', 
                            10000, 
                            0, 
                            1000, 
                            NOW(), 
                            NOW(), 
                            FALSE, 
                            v_id7, 
                            v_id8, 
                            FALSE, 
                            NULL);

                    INSERT INTO ""Processes"" (""IsLocked"", ""UseTemplateForAI"", ""Title"", ""Content"", ""MaxCost"", ""MinCost"", ""AvgCost"", ""CreateDate"", ""ChangeDate"", ""IsDefined"", ""UserId"", ""FolderId"", ""IsLongProcess"", ""CompanyId"")
                    VALUES (FALSE, FALSE, 'Custom Process-6', 
                            '', 
                            10000, 
                            0, 
                            1000, 
                            NOW(), 
                            NOW(), 
                            FALSE, 
                            v_id9, 
                            v_id6, 
                            FALSE, 
                            NULL);
                END $$;
                ");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // EF Core calls Down to revert this migration. PostgreSQL refuses DROP TABLE on a table
        // that another table's foreign key still references, so each table holding a foreign key
        // is dropped before the table it points at, while standalone tables can go anywhere.
        // Dropping a table also removes its indexes, its own constraints and all its rows, seeds
        // included, so no DropIndex or DeleteData steps are needed.
        migrationBuilder.DropTable(
            name: "AccessGroups");

        // Removes the five seeded access levels with the table. Acls and Invite are plain-integer
        // columns, so no constraint ties them to it.
        migrationBuilder.DropTable(
            name: "AccessLevels");

        migrationBuilder.DropTable(
            name: "AccountProperties");

        migrationBuilder.DropTable(
            name: "Acls");

        migrationBuilder.DropTable(
            name: "AdminLogs");

        migrationBuilder.DropTable(
            name: "AIGrantConfigurations");

        // Drops the settings table, including its required key column, with any rows it holds.
        migrationBuilder.DropTable(
            name: "AppSetting");
            
        migrationBuilder.DropTable(
            name: "Bookmarks");

        migrationBuilder.DropTable(
            name: "CanvasWorkspaces");

        // Comments references CommentFiles, Folders, TaskManageQueues and itself. It must go
        // before the first three, which are dropped at later points in this list. Its
        // self-reference disappears with the table itself.
        migrationBuilder.DropTable(
            name: "Comments");

        // Can be dropped here because Comments, the only table with a key into CommentFiles, is
        // already gone.
        migrationBuilder.DropTable(
            name: "CommentFiles");

        migrationBuilder.DropTable(
            name: "CompanyEvents");

        migrationBuilder.DropTable(
            name: "CompanyEventUsers");

        migrationBuilder.DropTable(
            name: "CreditIssues");

        // DataConnections references Folders through Owner, so it is dropped before Folders below.
        migrationBuilder.DropTable(
            name: "DataConnections");

        migrationBuilder.DropTable(
            name: "EmailLogs");

        migrationBuilder.DropTable(
            name: "EmailSettings");

        migrationBuilder.DropTable(
            name: "EmailTemplate_Default");

        migrationBuilder.DropTable(
            name: "EmailTemplateArguments");

        migrationBuilder.DropTable(
            name: "EmailTemplates");

        migrationBuilder.DropTable(
            name: "Events");

        migrationBuilder.DropTable(
            name: "ExpertAIProps");

        // Folders can go here because both tables with keys into it, Comments and DataConnections,
        // have already been dropped. The seeded row with Id 0 is removed with it.
        migrationBuilder.DropTable(
            name: "Folders");

        migrationBuilder.DropTable(
            name: "FolderTypes");

        // Drops the single seeded grant row along with the table.
        migrationBuilder.DropTable(
            name: "Grants");

        migrationBuilder.DropTable(
            name: "HangfireLogs");

        // Integrations references both Processes and Reports. Dropping it early clears the way for
        // those two tables at the end of the list.
        migrationBuilder.DropTable(
            name: "Integrations");

        migrationBuilder.DropTable(
            name: "Invite");

        migrationBuilder.DropTable(
            name: "IntegrationJiraMonitorings");

        migrationBuilder.DropTable(
            name: "LicenceKeys");

        // LogbookEntries and LogbookSettings, just below, reference Logbooks, so both are dropped
        // before it.
        migrationBuilder.DropTable(
            name: "LogbookEntries");

        migrationBuilder.DropTable(
            name: "LogbookSettings");

        // Logbooks itself references Reports, which is dropped only near the end.
        migrationBuilder.DropTable(
            name: "Logbooks");

        // Drops the application's own Migrations table. EF Core's history table is separate and is
        // not dropped here.
        migrationBuilder.DropTable(
            name: "Migrations");

        migrationBuilder.DropTable(
            name: "MyCompanies");

        migrationBuilder.DropTable(
            name: "NewsLogs");

        migrationBuilder.DropTable(
            name: "NotificationDefaultTypes");

        migrationBuilder.DropTable(
            name: "Notifications");

        migrationBuilder.DropTable(
            name: "NotificationTypes");

        migrationBuilder.DropTable(
            name: "OptionsSurveys");
            
        migrationBuilder.DropTable(
            name: "Parameters");

        migrationBuilder.DropTable(
            name: "PermissionCompanies");

        migrationBuilder.DropTable(
            name: "PermissionCompaniesDefault");

        // ProcessInstances references Processes and Reports, so it is dropped before both.
        migrationBuilder.DropTable(
            name: "ProcessInstances");

        migrationBuilder.DropTable(
            name: "ProcessIntegrationDatas");

        // ProcessIntegrations references Reports and is dropped ahead of it.
        migrationBuilder.DropTable(
            name: "ProcessIntegrations");

        migrationBuilder.DropTable(
            name: "ProcessIntegrationDataSchemas");

        migrationBuilder.DropTable(
            name: "ProcessMapRules");

        // Drops the tables the ProcessProjects OnSetupModel calls set up in this order:
        // components, steps, threads, then projects. The indexed ProcessProjectId and
        // ProcessThreadId columns name ProcessProjects and ProcessProjectThreads, which are
        // dropped after the tables holding those columns.
        migrationBuilder.DropTable(
            name: "ProcessProjectsComponents");

        migrationBuilder.DropTable(
            name: "ProcessProjectSteps");

        migrationBuilder.DropTable(
            name: "ProcessProjectThreads");

        // ProcessProjects goes after the three tables whose ProcessProjectId columns were indexed
        // in Up.
        migrationBuilder.DropTable(
            name: "ProcessProjects");

        // Drops the Prefixes table by name; no CreateTable in Up names it.
        migrationBuilder.DropTable(
            name: "Prefixes");

        // Has no foreign keys either way, so its position does not matter.
        migrationBuilder.DropTable(
            name: "Processes_Backup");

        migrationBuilder.DropTable(
            name: "PublicLibraries");

        migrationBuilder.DropTable(
            name: "QuestionAllows");

        migrationBuilder.DropTable(
            name: "Queues");

        // ReportSteps references both ReferenceStudyConfiguration and Reports, so it is dropped
        // before each of them.
        migrationBuilder.DropTable(
            name: "ReportSteps");

        // Can go once ReportSteps is gone; it still references Reports, which follows later.
        migrationBuilder.DropTable(
            name: "ReferenceStudyConfiguration");

        // Holds the unique index on ReportId, which is dropped with it.
        migrationBuilder.DropTable(
            name: "ReportDiagramEvents");

        migrationBuilder.DropTable(
            name: "RoleAccesses");

        migrationBuilder.DropTable(
            name: "RoleAccessSettings");

        migrationBuilder.DropTable(
            name: "SecurityGroup");

        migrationBuilder.DropTable(
            name: "SecuritySubGroup");

        migrationBuilder.DropTable(
            name: "Sessions");

        migrationBuilder.DropTable(
            name: "SysEventLogs");

        migrationBuilder.DropTable(
            name: "SystemAnnouncements");

        migrationBuilder.DropTable(
            name: "TaskManageQueues");

        // References Processes, so it must precede the final drop of Processes.
        migrationBuilder.DropTable(
            name: "TaskMiningProcessMapConfigs");

        migrationBuilder.DropTable(
            name: "Users");

        migrationBuilder.DropTable(
            name: "UploadSettingModels");

        // Reports is dropped near the end, after every table with a key into it: Integrations,
        // ProcessInstances, ProcessIntegrations, ReportSteps, ReferenceStudyConfiguration,
        // ReportDiagramEvents and Logbooks.
        migrationBuilder.DropTable(
            name: "Reports");

        // Processes goes last because Reports, Integrations, ProcessInstances and
        // TaskMiningProcessMapConfigs all referenced it, and every one of those has already been
        // dropped above. Any Processes rows inserted by the raw SQL in Up are removed with the
        // table.
        migrationBuilder.DropTable(
            name: "Processes");
    }
}
