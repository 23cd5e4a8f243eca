using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Projections.Models.Properties;
using WelveLia.Shared.Models;
using WelveLia.Domain.Core.Settings.Enums;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabaseSchema
{
    /// <inheritdoc />
    public partial class InitialSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.EnsureSchema(
                name: "BusinessKit");

            migrationBuilder.EnsureSchema(
                name: "ProcessModeling");

            migrationBuilder.EnsureSchema(
                name: "public");

            migrationBuilder.EnsureSchema(
                name: "EventStore");

            migrationBuilder.EnsureSchema(
                name: "Licensing");

            migrationBuilder.EnsureSchema(
                name: "Identity");

            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:PostgresExtension:hstore", ",,")
                .Annotation("Npgsql:PostgresExtension:ltree", ",,");

            migrationBuilder.CreateTable(
                name: "AccessRules",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Description = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    UserFilters = table.Column<List<PolicyFilter>>(type: "jsonb", nullable: false),
                    AccessRuleType = table.Column<string>(type: "text", nullable: false),
                    Enable = table.Column<bool>(type: "boolean", nullable: false),
                    DateCreated = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DateModified = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ModifiedBy = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccessRules", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ActivePointers",
                schema: "BusinessKit",
                columns: table => new
                {
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActivePointers", x => x.MapId);
                });

            migrationBuilder.CreateTable(
                name: "AiSessions",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    IsPinned = table.Column<bool>(type: "boolean", nullable: false),
                    PinnedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SortOrder = table.Column<int>(type: "integer", nullable: true),
                    ActiveLeafMessageId = table.Column<Guid>(type: "uuid", nullable: true),
                    SerializedThread = table.Column<string>(type: "text", nullable: true),
                    StateJson = table.Column<string>(type: "jsonb", nullable: true),
                    ConversationSummary = table.Column<string>(type: "text", nullable: true),
                    SummaryUpToMessageId = table.Column<Guid>(type: "uuid", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AiSessions", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Allocations",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PositionId = table.Column<Guid>(type: "uuid", nullable: false),
                    WorkerId = table.Column<Guid>(type: "uuid", nullable: true),
                    NodeId = table.Column<Guid>(type: "uuid", nullable: false),
                    Index = table.Column<int>(type: "integer", nullable: true),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Value = table.Column<float>(type: "real", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "uuid", nullable: true),
                    CreationId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Allocations", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "AnalyticEffectivePropertyValues",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    ElementId = table.Column<Guid>(type: "uuid", nullable: false),
                    ElementType = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    SourceInfo = table.Column<string>(type: "text", nullable: true),
                    Properties = table.Column<List<PropertyStateBase>>(type: "jsonb", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AnalyticEffectivePropertyValues", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ApprovalTemplates",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TemplateName = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    ApprovalName = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    ApprovalDescription = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    PublishImmediately = table.Column<bool>(type: "boolean", nullable: false),
                    BanChangeApprovers = table.Column<bool>(type: "boolean", nullable: false),
                    BanChangeApproverDeputies = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApprovalTemplates", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "AppVersions",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    CurrentVersion = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppVersions", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "AutomationCandidates",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    SourceKind = table.Column<int>(type: "integer", nullable: false),
                    SourceRunId = table.Column<int>(type: "integer", nullable: false),
                    SourceLocalId = table.Column<int>(type: "integer", nullable: false),
                    SourceDepartment = table.Column<string>(type: "text", nullable: true),
                    SourceSnapshotJson = table.Column<string>(type: "jsonb", nullable: true),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "uuid", nullable: true),
                    CreationId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AutomationCandidates", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "background_jobs",
                schema: "public",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false),
                    type = table.Column<string>(type: "text", nullable: false),
                    action = table.Column<string>(type: "text", nullable: false),
                    status = table.Column<string>(type: "text", nullable: false),
                    wait_until_finished = table.Column<bool>(type: "boolean", nullable: false),
                    custom_id = table.Column<Guid>(type: "uuid", nullable: true),
                    custom_sub_type = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_background_jobs", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "ChatAis",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Context = table.Column<string>(type: "text", nullable: true),
                    AiModelType = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ChatAis", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Chats",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Text = table.Column<string>(type: "text", nullable: true),
                    ProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProcessVersion = table.Column<int>(type: "integer", nullable: false),
                    ToNodeIds = table.Column<List<Guid>>(type: "uuid[]", nullable: true),
                    ToConnectorsIds = table.Column<List<Guid>>(type: "uuid[]", nullable: true),
                    StartX = table.Column<double>(type: "double precision", nullable: true),
                    StartY = table.Column<double>(type: "double precision", nullable: true),
                    EndX = table.Column<double>(type: "double precision", nullable: true),
                    EndY = table.Column<double>(type: "double precision", nullable: true),
                    IsReply = table.Column<bool>(type: "boolean", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: false),
                    EditDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsApprovalComment = table.Column<bool>(type: "boolean", nullable: false),
                    IsApproverComment = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Chats", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ClassifiedPrograms",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Index = table.Column<int>(type: "integer", nullable: false),
                    ProcessName = table.Column<string>(type: "text", nullable: true),
                    DepartmentId = table.Column<string>(type: "text", nullable: true),
                    Department = table.Column<string>(type: "text", nullable: true),
                    Category = table.Column<string>(type: "text", nullable: true),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    IsProductive = table.Column<bool>(type: "boolean", nullable: false),
                    ProgramSearchOption = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClassifiedPrograms", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Configurations",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Discriminator = table.Column<string>(type: "character varying(21)", maxLength: 21, nullable: false),
                    LinkReadiness = table.Column<bool>(type: "boolean", nullable: true),
                    MapRelationErrorMode = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Configurations", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "CredentialInfos",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SecretKey = table.Column<string>(type: "text", nullable: true),
                    Salt = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CredentialInfos", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "DataCollectionRules",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Mode = table.Column<int>(type: "integer", nullable: false),
                    MouseWheelAction = table.Column<bool>(type: "boolean", nullable: false),
                    WebActivities = table.Column<bool>(type: "boolean", nullable: false),
                    Screenshot = table.Column<bool>(type: "boolean", nullable: false),
                    ScreenshotAreaFrame = table.Column<bool>(type: "boolean", nullable: false),
                    ProcessName = table.Column<bool>(type: "boolean", nullable: false),
                    ExecutablePath = table.Column<bool>(type: "boolean", nullable: false),
                    VersionApp = table.Column<bool>(type: "boolean", nullable: false),
                    ActiveWindow = table.Column<bool>(type: "boolean", nullable: false),
                    CpuUsage = table.Column<bool>(type: "boolean", nullable: false),
                    MemoryUsage = table.Column<bool>(type: "boolean", nullable: false),
                    CurrenUrl = table.Column<bool>(type: "boolean", nullable: false),
                    InputKeyboard = table.Column<bool>(type: "boolean", nullable: false),
                    HashInputKeyboard = table.Column<bool>(type: "boolean", nullable: false),
                    SapEnable = table.Column<bool>(type: "boolean", nullable: false),
                    DefaultRule = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataCollectionRules", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "DataSetTags",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    IsRequired = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetTags", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "DetectedProcessNames",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProcessName = table.Column<string>(type: "text", nullable: false),
                    NormalizedProcessName = table.Column<string>(type: "text", nullable: false),
                    FirstSeenAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastSeenAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    IsProcessed = table.Column<bool>(type: "boolean", nullable: false),
                    ProcessedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DetectedProcessNames", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "DynamicTableNode",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    X = table.Column<double>(type: "double precision", nullable: true),
                    Y = table.Column<double>(type: "double precision", nullable: true),
                    Width = table.Column<double>(type: "double precision", nullable: true),
                    Height = table.Column<double>(type: "double precision", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicTableNode", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "DynamicTableTags",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    IsRequired = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicTableTags", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Events",
                schema: "EventStore",
                columns: table => new
                {
                    EventSequenceId = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EventId = table.Column<Guid>(type: "uuid", nullable: false),
                    AggregateId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    Version = table.Column<long>(type: "bigint", nullable: false),
                    Timestamp = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    OperationId = table.Column<Guid>(type: "uuid", nullable: true),
                    EventType = table.Column<string>(type: "text", nullable: true),
                    EventData = table.Column<string>(type: "jsonb", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Events", x => x.EventSequenceId);
                });

            migrationBuilder.CreateTable(
                name: "ExternalLinks",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Ticket = table.Column<string>(type: "text", nullable: true),
                    OwnerId = table.Column<string>(type: "text", nullable: true),
                    ProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProcessVersion = table.Column<int>(type: "integer", nullable: false),
                    IsAuthNeeded = table.Column<bool>(type: "boolean", nullable: false),
                    IsDateLimited = table.Column<bool>(type: "boolean", nullable: false),
                    DateLimit = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExternalLinks", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Groups",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    ActiveDirectorySid = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Groups", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "LevelSettings",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    LevelNumber = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LevelSettings", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "LicenseAllocationRules",
                schema: "Licensing",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DateCreated = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Name = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Description = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    Enable = table.Column<bool>(type: "boolean", nullable: false),
                    UserFilters = table.Column<List<PolicyFilter>>(type: "jsonb", nullable: false),
                    LicenseTypes = table.Column<string>(type: "text", nullable: false),
                    CreateUserId = table.Column<string>(type: "text", nullable: false),
                    DeleteDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeleteUserId = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LicenseAllocationRules", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "MapLevelRelations",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Identifier = table.Column<string>(type: "text", nullable: true),
                    ChildMapIdentifier = table.Column<string>(type: "text", nullable: true),
                    ParentMapIdentifier = table.Column<string>(type: "text", nullable: true),
                    ChildMapLevel = table.Column<byte>(type: "smallint", nullable: false),
                    ParentMapLevel = table.Column<byte>(type: "smallint", nullable: false),
                    MapVisibilityLevel = table.Column<byte>(type: "smallint", nullable: false),
                    ReferenceTypeId = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: true),
                    Message = table.Column<string>(type: "text", nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MapLevelRelations", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "MapLinkEdges",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentMapId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChildMapId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MapLinkEdges", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "MapProjections",
                schema: "BusinessKit",
                columns: table => new
                {
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Notation = table.Column<string>(type: "text", nullable: false),
                    Level = table.Column<int>(type: "integer", nullable: false),
                    Version = table.Column<long>(type: "bigint", nullable: false),
                    ConcurrencyVersion = table.Column<long>(type: "bigint", nullable: false, defaultValue: 0L),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Nodes = table.Column<string>(type: "jsonb", nullable: false),
                    Connectors = table.Column<string>(type: "jsonb", nullable: false),
                    Callouts = table.Column<string>(type: "jsonb", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MapProjections", x => new { x.MapId, x.BranchId });
                });

            migrationBuilder.CreateTable(
                name: "MapReferenceEdges",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentMapId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReferencedMapId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MapReferenceEdges", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "MapRelationErrorLogs",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    RelationId = table.Column<Guid>(type: "uuid", nullable: true),
                    RelationIdentifier = table.Column<string>(type: "text", nullable: true),
                    ChildMapIdentifier = table.Column<string>(type: "text", nullable: true),
                    ParentMapIdentifier = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: true),
                    Message = table.Column<string>(type: "text", nullable: true),
                    OccurredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MapRelationErrorLogs", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Maps",
                schema: "ProcessModeling",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Title = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: false),
                    Notation = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Level = table.Column<byte>(type: "smallint", nullable: false),
                    NotationVariant = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Identifier = table.Column<string>(type: "text", nullable: true),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ReferenceName = table.Column<string>(type: "text", nullable: true),
                    ReferenceData = table.Column<string>(type: "text", nullable: true),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "uuid", nullable: true),
                    AdditionalCost = table.Column<decimal>(type: "numeric", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Maps", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Matrices",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Description = table.Column<string>(type: "character varying(700)", maxLength: 700, nullable: true),
                    RowPropertyTemplateId = table.Column<int>(type: "integer", nullable: true),
                    RowSystemProperty = table.Column<int>(type: "integer", nullable: true),
                    ColumnPropertyTemplateId = table.Column<int>(type: "integer", nullable: true),
                    ColumnSystemProperty = table.Column<int>(type: "integer", nullable: true),
                    CellPropertyTemplateId = table.Column<int>(type: "integer", nullable: true),
                    CellSystemProperty = table.Column<int>(type: "integer", nullable: true),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "uuid", nullable: true),
                    CreationId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Matrices", x => x.Id);
                    table.CheckConstraint("CK_Matrix_CellAxis", "num_nonnulls(\"CellPropertyTemplateId\", \"CellSystemProperty\") = 1");
                    table.CheckConstraint("CK_Matrix_ColumnAxis", "num_nonnulls(\"ColumnPropertyTemplateId\", \"ColumnSystemProperty\") = 1");
                    table.CheckConstraint("CK_Matrix_RowAxis", "num_nonnulls(\"RowPropertyTemplateId\", \"RowSystemProperty\") <= 1");
                });

            migrationBuilder.CreateTable(
                name: "MigrationRun",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CompletedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    TotalMaps = table.Column<int>(type: "integer", nullable: false),
                    CompletedMaps = table.Column<int>(type: "integer", nullable: false),
                    FailedMaps = table.Column<int>(type: "integer", nullable: false),
                    SkippedMaps = table.Column<int>(type: "integer", nullable: false),
                    TotalNodes = table.Column<int>(type: "integer", nullable: false),
                    MigratedNodes = table.Column<int>(type: "integer", nullable: false),
                    TotalConnectors = table.Column<int>(type: "integer", nullable: false),
                    MigratedConnectors = table.Column<int>(type: "integer", nullable: false),
                    TotalCallouts = table.Column<int>(type: "integer", nullable: false),
                    MigratedCallouts = table.Column<int>(type: "integer", nullable: false),
                    BatchSize = table.Column<int>(type: "integer", nullable: false),
                    LastProcessedMapId = table.Column<Guid>(type: "uuid", nullable: true),
                    TotalDurationMs = table.Column<long>(type: "bigint", nullable: true),
                    MigrationVersion = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MigrationRun", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "MonitoringAlertInfos",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    InfoType = table.Column<int>(type: "integer", nullable: false),
                    AlertInfoKey = table.Column<string>(type: "text", nullable: true),
                    AlertObjectsCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitoringAlertInfos", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "MonitoringAlerts",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DetectedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ResolvedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Category = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitoringAlerts", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "NodeFormTemplates",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Type = table.Column<string>(type: "text", nullable: false),
                    BaseType = table.Column<string>(type: "text", nullable: false),
                    Width = table.Column<double>(type: "double precision", nullable: false),
                    Height = table.Column<double>(type: "double precision", nullable: false),
                    Text = table.Column<string>(type: "text", nullable: true),
                    StyleText = table.Column<string>(type: "text", nullable: true),
                    Style = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NodeFormTemplates", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "NotationElementStyles",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Width = table.Column<int>(type: "integer", nullable: false),
                    Height = table.Column<int>(type: "integer", nullable: false),
                    TextColor = table.Column<string>(type: "text", nullable: true),
                    FillColor = table.Column<string>(type: "text", nullable: true),
                    BorderColor = table.Column<string>(type: "text", nullable: true),
                    BorderType = table.Column<string>(type: "text", nullable: true),
                    BorderDashed = table.Column<bool>(type: "boolean", nullable: false),
                    FontSize = table.Column<int>(type: "integer", nullable: false),
                    FontBold = table.Column<bool>(type: "boolean", nullable: false),
                    FontItalic = table.Column<bool>(type: "boolean", nullable: false),
                    FontUnderline = table.Column<bool>(type: "boolean", nullable: false),
                    FontStrikethrough = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotationElementStyles", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Notations",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsRulesActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Notations", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Notifications",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    FromUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Identificator = table.Column<Guid>(type: "uuid", nullable: false),
                    IdentificatorValue = table.Column<int>(type: "integer", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Date = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ToUsers = table.Column<List<Guid>>(type: "uuid[]", nullable: true),
                    ReadBy = table.Column<List<Guid>>(type: "uuid[]", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Notifications", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "OrganizationalStructure",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    IsBusinessRolesEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    OrgStructureTemplate = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrganizationalStructure", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "OrgStructTemplates",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ShowIsAdditionalInfo = table.Column<bool>(type: "boolean", nullable: false),
                    MultiplyValues = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrgStructTemplates", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "PersonalAccessTokens",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<string>(type: "character varying(36)", maxLength: 36, nullable: false),
                    CreatorId = table.Column<string>(type: "character varying(36)", maxLength: 36, nullable: false),
                    TokenHash = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    CreationDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ExpirationDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PersonalAccessTokens", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ProcessMiningLicenses",
                schema: "Licensing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    LicenseFile = table.Column<string>(type: "text", nullable: true),
                    LicenseUID = table.Column<string>(type: "text", nullable: true),
                    LicenseHash = table.Column<string>(type: "text", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    StartDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    BlockedUntil = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LicenseType = table.Column<int>(type: "integer", nullable: false),
                    LicenseStatus = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessMiningLicenses", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ProcessNameDetectionStates",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    LastProcessedEventTimeUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastRunAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessNameDetectionStates", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ProductLinkEdges",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentMapId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChildMapId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductLinkEdges", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ProductObjectInstanceSnapshots",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    PublishedVersionNumber = table.Column<int>(type: "integer", nullable: false),
                    NodeId = table.Column<Guid>(type: "uuid", nullable: false),
                    DataSetId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    RowKey = table.Column<string>(type: "text", nullable: false),
                    IsRowMissing = table.Column<bool>(type: "boolean", nullable: false),
                    PropertyValues = table.Column<List<ProductObjectInstancePropertyValue>>(type: "jsonb", nullable: false),
                    SnapshotCreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductObjectInstanceSnapshots", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ProductPropertyValues",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    PublishedVersionNumber = table.Column<int>(type: "integer", nullable: false),
                    ElementId = table.Column<Guid>(type: "uuid", nullable: false),
                    ElementType = table.Column<int>(type: "integer", nullable: false),
                    Properties = table.Column<List<PropertyStateBase>>(type: "jsonb", nullable: false),
                    LastEvaluatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    SourceInfo = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductPropertyValues", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ProjectionOutbox",
                schema: "EventStore",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    AggregateId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    EventsJson = table.Column<string>(type: "text", nullable: true),
                    OccurredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    SequenceNumber = table.Column<long>(type: "bigint", nullable: false),
                    ProjectionAttempts = table.Column<int>(type: "integer", nullable: false),
                    LastError = table.Column<string>(type: "text", nullable: true),
                    LastErrorAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ConcurrencyVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProjectionOutbox", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "PropertyCascadeEdges",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    FromElementId = table.Column<Guid>(type: "uuid", nullable: false),
                    FromPropertyKey = table.Column<string>(type: "text", nullable: false),
                    ToElementId = table.Column<Guid>(type: "uuid", nullable: false),
                    ToPropertyKey = table.Column<string>(type: "text", nullable: false),
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PropertyCascadeEdges", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "PropertyTemplateGroups",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PropertyTemplateGroups", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "PropertyTemplateSnapshots",
                schema: "ProcessModeling",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    PublishedVersionNumber = table.Column<int>(type: "integer", nullable: false),
                    SourceBranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    PropertyTemplateId = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    DisplayName = table.Column<string>(type: "text", nullable: false),
                    TypeId = table.Column<int>(type: "integer", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: false),
                    Formula = table.Column<string>(type: "text", nullable: false),
                    PropertyGroupId = table.Column<int>(type: "integer", nullable: false),
                    PropertyTemplateGroupId = table.Column<Guid>(type: "uuid", nullable: false),
                    Comment = table.Column<string>(type: "text", nullable: false),
                    DefaultProperty = table.Column<bool>(type: "boolean", nullable: false),
                    Visible = table.Column<bool>(type: "boolean", nullable: false),
                    IsRequired = table.Column<bool>(type: "boolean", nullable: false),
                    IsMulti = table.Column<bool>(type: "boolean", nullable: false),
                    IsInheritance = table.Column<bool>(type: "boolean", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    Priority = table.Column<int>(type: "integer", nullable: false),
                    NodeTemplateId = table.Column<int>(type: "integer", nullable: false),
                    LevelNumber = table.Column<int>(type: "integer", nullable: true),
                    NotationElementName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    SnapshotCreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    DataSetPropertyTemplate = table.Column<string>(type: "jsonb", nullable: true),
                    OrgStructureTemplate = table.Column<string>(type: "jsonb", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PropertyTemplateSnapshots", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "PSLicenseConfigs",
                schema: "Licensing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    LicenseUID = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PSLicenseConfigs", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "RecordingRules",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    RecordingRuleType = table.Column<int>(type: "integer", nullable: false),
                    Enable = table.Column<bool>(type: "boolean", nullable: false),
                    DateCreated = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DateModified = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ModifiedBy = table.Column<string>(type: "text", nullable: true),
                    RecordersFilters = table.Column<List<PolicyFilter>>(type: "jsonb", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecordingRules", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ReferenceData",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ExtendedObID = table.Column<string>(type: "text", nullable: true),
                    Json = table.Column<string>(type: "text", nullable: true),
                    Identifier = table.Column<string>(type: "text", nullable: true),
                    ReferenceTypeId = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Status = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReferenceData", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "RegulationTemplates",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: false),
                    Description = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    Content = table.Column<string>(type: "text", nullable: false),
                    StyleFileId = table.Column<Guid>(type: "uuid", nullable: true),
                    StyleFileName = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()"),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RegulationTemplates", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Roles",
                schema: "Identity",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Roles", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Settings",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Key = table.Column<int>(type: "integer", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Snapshots",
                schema: "EventStore",
                columns: table => new
                {
                    SnapshotSequenceId = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    AggregateId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    Version = table.Column<long>(type: "bigint", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    AggregateType = table.Column<string>(type: "text", nullable: true),
                    Data = table.Column<string>(type: "jsonb", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Snapshots", x => x.SnapshotSequenceId);
                });

            migrationBuilder.CreateTable(
                name: "StorageFolders",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    ParentFolderId = table.Column<Guid>(type: "uuid", nullable: true),
                    SystemKey = table.Column<string>(type: "text", nullable: true),
                    DateCreated = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreateUserId = table.Column<string>(type: "text", nullable: false),
                    DeleteDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeleteUserId = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StorageFolders", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StorageFolders_StorageFolders_ParentFolderId",
                        column: x => x.ParentFolderId,
                        principalSchema: "BusinessKit",
                        principalTable: "StorageFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderDataModel",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Provider = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderDataModel", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderEventTargetNode",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderEventTargetNode", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderProjectLogSettings",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DataSetIdActionsCatalog = table.Column<Guid>(type: "uuid", nullable: true),
                    DataSetFieldFromCatalogId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderProjectLogSettings", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecordScreenshots",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Bytes = table.Column<byte[]>(type: "bytea", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecordScreenshots", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Types",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Types", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "UserConnectors",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserConnectors", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "UserLicenses",
                schema: "Licensing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    LicenseFile = table.Column<string>(type: "text", nullable: true),
                    LicenseUID = table.Column<string>(type: "text", nullable: true),
                    LicenseHash = table.Column<string>(type: "text", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedBy = table.Column<string>(type: "text", nullable: true),
                    StartDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    BlockedUntil = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsConcurrent = table.Column<bool>(type: "boolean", nullable: false),
                    LicenseType = table.Column<int>(type: "integer", nullable: false),
                    LicenseStatus = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserLicenses", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Users",
                schema: "Identity",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    RefreshToken = table.Column<string>(type: "text", nullable: true),
                    RefreshTokenExpiryTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ObjectId = table.Column<string>(type: "text", nullable: true),
                    DisplayName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    AvatarUrl = table.Column<string>(type: "text", nullable: true),
                    PreferredLanguage = table.Column<string>(type: "text", nullable: true),
                    LastEmailRequestTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastLoginDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "text", nullable: true),
                    DateCreated = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Inactive = table.Column<bool>(type: "boolean", nullable: false),
                    UserName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    NormalizedEmail = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "boolean", nullable: false),
                    PasswordHash = table.Column<string>(type: "text", nullable: true),
                    SecurityStamp = table.Column<string>(type: "text", nullable: true),
                    PhoneNumber = table.Column<string>(type: "text", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "boolean", nullable: false),
                    TwoFactorEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "UsersAuditLogs",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ActionType = table.Column<string>(type: "text", nullable: true),
                    EntityId = table.Column<string>(type: "text", nullable: true),
                    EntityName = table.Column<string>(type: "text", nullable: true),
                    ModifiedBy = table.Column<string>(type: "text", nullable: true),
                    DateModified = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Changes = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UsersAuditLogs", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "UserTokens",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserId = table.Column<string>(type: "text", nullable: true),
                    AccessToken = table.Column<string>(type: "text", nullable: true),
                    RefreshToken = table.Column<string>(type: "text", nullable: true),
                    EntryDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    IsBlocked = table.Column<bool>(type: "boolean", nullable: false),
                    AuthenticationType = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserTokens1", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "WorkingProgramDepartments",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkingProgramDepartments", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "WorkingProgramGroups",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkingProgramGroups", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "AccessRulePermissions",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PermissionKey = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    AccessRuleId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccessRulePermissions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AccessRulePermissions_AccessRules_AccessRuleId",
                        column: x => x.AccessRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "AccessRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AccessRuleResources",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AccessRuleResourceType = table.Column<string>(type: "text", nullable: false),
                    ResourceId = table.Column<string>(type: "text", nullable: false),
                    Role = table.Column<int>(type: "integer", nullable: false, defaultValue: 1),
                    AllowedResourceOperations = table.Column<string>(type: "jsonb", nullable: true),
                    AccessRuleId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccessRuleResources", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AccessRuleResources_AccessRules_AccessRuleId",
                        column: x => x.AccessRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "AccessRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AiSessionMessages",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Message = table.Column<string>(type: "text", nullable: true),
                    BlocksJson = table.Column<string>(type: "text", nullable: true),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    ContentType = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false, defaultValue: "Text"),
                    ToolCallId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    ToolName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ParentMessageId = table.Column<Guid>(type: "uuid", nullable: true),
                    RequestContextJson = table.Column<string>(type: "text", nullable: true),
                    SessionId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: true),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AiSessionMessages", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AiSessionMessages_AiSessions_SessionId",
                        column: x => x.SessionId,
                        principalSchema: "BusinessKit",
                        principalTable: "AiSessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ApprovalStages",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    StageName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    ApprovalType = table.Column<int>(type: "integer", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    LimitApprovalTime = table.Column<bool>(type: "boolean", nullable: false),
                    BanChangeApprovers = table.Column<bool>(type: "boolean", nullable: false),
                    BanChangeApproverDeputies = table.Column<bool>(type: "boolean", nullable: false),
                    AllowVoteChange = table.Column<bool>(type: "boolean", nullable: false),
                    SuccessPrinciple = table.Column<int>(type: "integer", nullable: false),
                    PercentageRequired = table.Column<int>(type: "integer", nullable: true),
                    EndDateTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    AbstainVoteStatus = table.Column<int>(type: "integer", nullable: true),
                    ApprovalTemplateId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApprovalStages", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ApprovalStages_ApprovalTemplates_ApprovalTemplateId",
                        column: x => x.ApprovalTemplateId,
                        principalSchema: "BusinessKit",
                        principalTable: "ApprovalTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AutomationCandidateHiddenEvents",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    AutomationCandidateId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserEventId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AutomationCandidateHiddenEvents", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AutomationCandidateHiddenEvents_AutomationCandidates_Automa~",
                        column: x => x.AutomationCandidateId,
                        principalSchema: "BusinessKit",
                        principalTable: "AutomationCandidates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecordSeriesList",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Title = table.Column<string>(type: "text", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    AutorMail = table.Column<string>(type: "text", nullable: true),
                    DeadLine = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SeriesCount = table.Column<int>(type: "integer", nullable: false),
                    RecordedProcessId = table.Column<Guid>(type: "uuid", nullable: true),
                    AutomationCandidateId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "uuid", nullable: true),
                    CreationId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecordSeriesList", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaskRecordSeriesList_AutomationCandidates_AutomationCandida~",
                        column: x => x.AutomationCandidateId,
                        principalSchema: "BusinessKit",
                        principalTable: "AutomationCandidates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            migrationBuilder.CreateTable(
                name: "ChatAiMessages",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Data = table.Column<string>(type: "text", nullable: true),
                    Context = table.Column<string>(type: "text", nullable: true),
                    ContextType = table.Column<int>(type: "integer", nullable: false),
                    RoleType = table.Column<int>(type: "integer", nullable: false),
                    RateType = table.Column<int>(type: "integer", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    RequestId = table.Column<Guid>(type: "uuid", nullable: true),
                    ChatAiDialogId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ChatAiMessages", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ChatAiMessages_ChatAis_ChatAiDialogId",
                        column: x => x.ChatAiDialogId,
                        principalSchema: "BusinessKit",
                        principalTable: "ChatAis",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AllocationEntries",
                schema: "ProcessModeling",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    OrgUnitPath = table.Column<string>(type: "ltree", nullable: false),
                    FteValue = table.Column<decimal>(type: "numeric", nullable: false),
                    ConcurrencyVersion = table.Column<long>(type: "bigint", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "uuid", nullable: true),
                    CreationId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AllocationEntries", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AllocationEntries_Maps_MapId",
                        column: x => x.MapId,
                        principalSchema: "ProcessModeling",
                        principalTable: "Maps",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AnalyticHierarchies",
                schema: "BusinessKit",
                columns: table => new
                {
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReferenceName = table.Column<string>(type: "text", nullable: true),
                    ReferenceDisplayValue = table.Column<string>(type: "text", nullable: true),
                    Path = table.Column<string>(type: "ltree", nullable: false),
                    Title = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    Notation = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Level = table.Column<byte>(type: "smallint", nullable: false),
                    NotationVariant = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ApproveDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Identifier = table.Column<string>(type: "text", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AnalyticHierarchies", x => x.MapId);
                    table.ForeignKey(
                        name: "FK_AnalyticHierarchies_Maps_MapId",
                        column: x => x.MapId,
                        principalSchema: "ProcessModeling",
                        principalTable: "Maps",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ApprovalProcesses",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    CurrentState = table.Column<int>(type: "integer", nullable: false),
                    IsTemplateEdited = table.Column<bool>(type: "boolean", nullable: false),
                    PublishImmediately = table.Column<bool>(type: "boolean", nullable: false),
                    BanChangeApprovers = table.Column<bool>(type: "boolean", nullable: false),
                    BanChangeApproverDeputies = table.Column<bool>(type: "boolean", nullable: false),
                    PublishDateTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ApprovalBranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    ApprovalTemplateId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApprovalProcesses", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ApprovalProcesses_ApprovalTemplates_ApprovalTemplateId",
                        column: x => x.ApprovalTemplateId,
                        principalSchema: "BusinessKit",
                        principalTable: "ApprovalTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_ApprovalProcesses_Maps_MapId",
                        column: x => x.MapId,
                        principalSchema: "ProcessModeling",
                        principalTable: "Maps",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Branches",
                schema: "EventStore",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Path = table.Column<string>(type: "ltree", nullable: true),
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    Variant = table.Column<long>(type: "bigint", nullable: false),
                    ParentBranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    ForkedAtVersion = table.Column<long>(type: "bigint", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    DeletedOn = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Branches", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Branches_Branches_ParentBranchId",
                        column: x => x.ParentBranchId,
                        principalSchema: "EventStore",
                        principalTable: "Branches",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_Branches_Maps_MapId",
                        column: x => x.MapId,
                        principalSchema: "ProcessModeling",
                        principalTable: "Maps",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ProductHierarchies",
                schema: "BusinessKit",
                columns: table => new
                {
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    Path = table.Column<string>(type: "ltree", nullable: false),
                    Title = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    Notation = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Level = table.Column<byte>(type: "smallint", nullable: false),
                    NotationVariant = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ApproveDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Identifier = table.Column<string>(type: "text", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductHierarchies", x => x.MapId);
                    table.ForeignKey(
                        name: "FK_ProductHierarchies_Maps_MapId",
                        column: x => x.MapId,
                        principalSchema: "ProcessModeling",
                        principalTable: "Maps",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "UserFavoriteMaps",
                schema: "ProcessModeling",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "text", nullable: false),
                    MapId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserFavoriteMaps", x => new { x.UserId, x.MapId });
                    table.ForeignKey(
                        name: "FK_UserFavoriteMaps_Maps_MapId",
                        column: x => x.MapId,
                        principalSchema: "ProcessModeling",
                        principalTable: "Maps",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "MatrixAdditionalProperties",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    MatrixId = table.Column<Guid>(type: "uuid", nullable: false),
                    PropertyTemplateId = table.Column<int>(type: "integer", nullable: true),
                    SystemProperty = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MatrixAdditionalProperties", x => x.Id);
                    table.CheckConstraint("CK_MatrixAdditionalProperty_Source", "num_nonnulls(\"PropertyTemplateId\", \"SystemProperty\") = 1");
                    table.ForeignKey(
                        name: "FK_MatrixAdditionalProperties_Matrices_MatrixId",
                        column: x => x.MatrixId,
                        principalSchema: "BusinessKit",
                        principalTable: "Matrices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "MonitoringAlertMonitoringAlertInfo",
                schema: "BusinessKit",
                columns: table => new
                {
                    MonitoringAlertInfosId = table.Column<Guid>(type: "uuid", nullable: false),
                    MonitoringAlertsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitoringAlertMonitoringAlertInfo", x => new { x.MonitoringAlertInfosId, x.MonitoringAlertsId });
                    table.ForeignKey(
                        name: "FK_MonitoringAlertMonitoringAlertInfo_MonitoringAlertInfos_Mon~",
                        column: x => x.MonitoringAlertInfosId,
                        principalSchema: "BusinessKit",
                        principalTable: "MonitoringAlertInfos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_MonitoringAlertMonitoringAlertInfo_MonitoringAlerts_Monitor~",
                        column: x => x.MonitoringAlertsId,
                        principalSchema: "BusinessKit",
                        principalTable: "MonitoringAlerts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "CanvasPropertyDisplaySettings",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    NotationId = table.Column<int>(type: "integer", nullable: true),
                    LevelSettingId = table.Column<int>(type: "integer", nullable: true),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    IsShowProperties = table.Column<bool>(type: "boolean", nullable: false),
                    Position = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    BanCustomSettings = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CanvasPropertyDisplaySettings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CanvasPropertyDisplaySettings_LevelSettings_LevelSettingId",
                        column: x => x.LevelSettingId,
                        principalSchema: "BusinessKit",
                        principalTable: "LevelSettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_CanvasPropertyDisplaySettings_Notations_NotationId",
                        column: x => x.NotationId,
                        principalSchema: "BusinessKit",
                        principalTable: "Notations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "LevelSettingNotation",
                schema: "BusinessKit",
                columns: table => new
                {
                    LevelSettingsId = table.Column<int>(type: "integer", nullable: false),
                    NotationsId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LevelSettingNotation", x => new { x.LevelSettingsId, x.NotationsId });
                    table.ForeignKey(
                        name: "FK_LevelSettingNotation_LevelSettings_LevelSettingsId",
                        column: x => x.LevelSettingsId,
                        principalSchema: "BusinessKit",
                        principalTable: "LevelSettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_LevelSettingNotation_Notations_NotationsId",
                        column: x => x.NotationsId,
                        principalSchema: "BusinessKit",
                        principalTable: "Notations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "NotationConnectors",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    NotationId = table.Column<int>(type: "integer", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Order = table.Column<long>(type: "bigint", nullable: false),
                    ConnectionType = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotationConnectors", x => x.Id);
                    table.ForeignKey(
                        name: "FK_NotationConnectors_Notations_NotationId",
                        column: x => x.NotationId,
                        principalSchema: "BusinessKit",
                        principalTable: "Notations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "NotationElements",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    DisplayName = table.Column<string>(type: "text", nullable: true),
                    Type = table.Column<string>(type: "text", nullable: true),
                    SubType = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CanHaveChildren = table.Column<bool>(type: "boolean", nullable: false),
                    NotationId = table.Column<int>(type: "integer", nullable: true),
                    Markers = table.Column<int[]>(type: "integer[]", nullable: true),
                    StylesId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotationElements", x => x.Id);
                    table.ForeignKey(
                        name: "FK_NotationElements_NotationElementStyles_StylesId",
                        column: x => x.StylesId,
                        principalSchema: "BusinessKit",
                        principalTable: "NotationElementStyles",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_NotationElements_Notations_NotationId",
                        column: x => x.NotationId,
                        principalSchema: "BusinessKit",
                        principalTable: "Notations",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "RecordingRuleProhibitions",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProhibitionKey = table.Column<string>(type: "text", nullable: true),
                    RecordingRuleId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecordingRuleProhibitions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RecordingRuleProhibitions_RecordingRules_RecordingRuleId",
                        column: x => x.RecordingRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "RecordingRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "RoleClaims",
                schema: "Identity",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    CreatedBy = table.Column<string>(type: "text", nullable: true),
                    RoleId = table.Column<string>(type: "text", nullable: false),
                    ClaimType = table.Column<string>(type: "text", nullable: true),
                    ClaimValue = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RoleClaims", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RoleClaims_Roles_RoleId",
                        column: x => x.RoleId,
                        principalSchema: "Identity",
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderEventXPathEntry",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    KeyValue = table.Column<string>(type: "text", nullable: true),
                    TaskRecorderEventTargetNodeId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderEventXPathEntry", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaskRecorderEventXPathEntry_TaskRecorderEventTargetNode_Tas~",
                        column: x => x.TaskRecorderEventTargetNodeId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderEventTargetNode",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "BaseTypes",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    EditorType = table.Column<string>(type: "text", nullable: false),
                    DataType = table.Column<string>(type: "text", nullable: false),
                    Format = table.Column<string>(type: "text", nullable: true),
                    PropertyTypeId = table.Column<int>(type: "integer", nullable: false),
                    Category = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BaseTypes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_BaseTypes_Types_PropertyTypeId",
                        column: x => x.PropertyTypeId,
                        principalSchema: "BusinessKit",
                        principalTable: "Types",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DataSets",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Description = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    DisplayOrder = table.Column<int>(type: "integer", nullable: true),
                    IsAdditionalTable = table.Column<bool>(type: "boolean", nullable: false),
                    IsTemplateTable = table.Column<bool>(type: "boolean", nullable: false),
                    PropertyTypeId = table.Column<int>(type: "integer", nullable: true),
                    OrgStructureId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsBusinessRoleRelatedTable = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSets", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DataSets_OrganizationalStructure_OrgStructureId",
                        column: x => x.OrgStructureId,
                        principalSchema: "BusinessKit",
                        principalTable: "OrganizationalStructure",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_DataSets_Types_PropertyTypeId",
                        column: x => x.PropertyTypeId,
                        principalSchema: "BusinessKit",
                        principalTable: "Types",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DynamicTables",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    IsRequired = table.Column<bool>(type: "boolean", nullable: false),
                    IsPublic = table.Column<bool>(type: "boolean", nullable: false),
                    Visible = table.Column<bool>(type: "boolean", nullable: false),
                    PropertyTypeId = table.Column<int>(type: "integer", nullable: false),
                    TableNodeId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "uuid", nullable: true),
                    CreationId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicTables", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DynamicTables_DynamicTableNode_TableNodeId",
                        column: x => x.TableNodeId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicTableNode",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_DynamicTables_Types_PropertyTypeId",
                        column: x => x.PropertyTypeId,
                        principalSchema: "BusinessKit",
                        principalTable: "Types",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "LdapUserConnectorSettings",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ConnectorId = table.Column<int>(type: "integer", nullable: true),
                    IsActiveDirectory = table.Column<bool>(type: "boolean", nullable: false),
                    UseLazyLoad = table.Column<bool>(type: "boolean", nullable: false),
                    Server = table.Column<string>(type: "text", nullable: true),
                    Port = table.Column<int>(type: "integer", nullable: false),
                    User = table.Column<string>(type: "text", nullable: true),
                    Password = table.Column<string>(type: "text", nullable: true),
                    Domain = table.Column<string>(type: "text", nullable: true),
                    IsSsl = table.Column<bool>(type: "boolean", nullable: false),
                    IsTls = table.Column<bool>(type: "boolean", nullable: false),
                    ProtocolVersion = table.Column<int>(type: "integer", nullable: false),
                    SearchBase = table.Column<string>(type: "text", nullable: true),
                    Query = table.Column<string>(type: "text", nullable: true),
                    Timeout = table.Column<int>(type: "integer", nullable: false),
                    EntryAttributes = table.Column<Dictionary<string, string>>(type: "hstore", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LdapUserConnectorSettings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LdapUserConnectorSettings_UserConnectors_ConnectorId",
                        column: x => x.ConnectorId,
                        principalSchema: "BusinessKit",
                        principalTable: "UserConnectors",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "OpenIdUserConnectorSettings",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ConnectorId = table.Column<int>(type: "integer", nullable: true),
                    Url = table.Column<string>(type: "text", nullable: true),
                    UseForceRedirect = table.Column<bool>(type: "boolean", nullable: false),
                    ClientId = table.Column<string>(type: "text", nullable: true),
                    ClientSecret = table.Column<string>(type: "text", nullable: true),
                    ClaimsMapping = table.Column<Dictionary<string, string>>(type: "hstore", nullable: true),
                    EntryAttributes = table.Column<Dictionary<string, string>>(type: "hstore", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OpenIdUserConnectorSettings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_OpenIdUserConnectorSettings_UserConnectors_ConnectorId",
                        column: x => x.ConnectorId,
                        principalSchema: "BusinessKit",
                        principalTable: "UserConnectors",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "UserConnectorLoadSchedulers",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserConnectorId = table.Column<int>(type: "integer", nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    Expression = table.Column<string>(type: "text", nullable: true),
                    TimeZone = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserConnectorLoadSchedulers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UserConnectorLoadSchedulers_UserConnectors_UserConnectorId",
                        column: x => x.UserConnectorId,
                        principalSchema: "BusinessKit",
                        principalTable: "UserConnectors",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "UserLicenseActivationHistoryRecords",
                schema: "Licensing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserId = table.Column<string>(type: "text", nullable: true),
                    ActivationDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    UserLicenseId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserLicenseActivationHistoryRecords", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UserLicenseActivationHistoryRecords_UserLicenses_UserLicens~",
                        column: x => x.UserLicenseId,
                        principalSchema: "Licensing",
                        principalTable: "UserLicenses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "UserLicenseRelationships",
                schema: "Licensing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserId = table.Column<string>(type: "text", nullable: true),
                    UserLicenseId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserLicenseRelationships", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UserLicenseRelationships_UserLicenses_UserLicenseId",
                        column: x => x.UserLicenseId,
                        principalSchema: "Licensing",
                        principalTable: "UserLicenses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "UserClaims",
                schema: "Identity",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserId = table.Column<string>(type: "text", nullable: false),
                    ClaimType = table.Column<string>(type: "text", nullable: true),
                    ClaimValue = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserClaims", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UserClaims_Users_UserId",
                        column: x => x.UserId,
                        principalSchema: "Identity",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "UserConnectorReferences",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserId = table.Column<string>(type: "text", nullable: true),
                    ConnectorId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserConnectorReferences", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UserConnectorReferences_UserConnectors_ConnectorId",
                        column: x => x.ConnectorId,
                        principalSchema: "BusinessKit",
                        principalTable: "UserConnectors",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_UserConnectorReferences_Users_UserId",
                        column: x => x.UserId,
                        principalSchema: "Identity",
                        principalTable: "Users",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "UserLogins",
                schema: "Identity",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(type: "text", nullable: false),
                    ProviderKey = table.Column<string>(type: "text", nullable: false),
                    ProviderDisplayName = table.Column<string>(type: "text", nullable: true),
                    UserId = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserLogins", x => new { x.LoginProvider, x.ProviderKey });
                    table.ForeignKey(
                        name: "FK_UserLogins_Users_UserId",
                        column: x => x.UserId,
                        principalSchema: "Identity",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "UserRoles",
                schema: "Identity",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "text", nullable: false),
                    RoleId = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserRoles", x => new { x.UserId, x.RoleId });
                    table.ForeignKey(
                        name: "FK_UserRoles_Roles_RoleId",
                        column: x => x.RoleId,
                        principalSchema: "Identity",
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_UserRoles_Users_UserId",
                        column: x => x.UserId,
                        principalSchema: "Identity",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "UserTokens",
                schema: "Identity",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "text", nullable: false),
                    LoginProvider = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                    table.ForeignKey(
                        name: "FK_UserTokens_Users_UserId",
                        column: x => x.UserId,
                        principalSchema: "Identity",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "UserSessions",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserTokenId = table.Column<int>(type: "integer", nullable: true),
                    UserId = table.Column<string>(type: "text", nullable: true),
                    StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsBlocked = table.Column<bool>(type: "boolean", nullable: false),
                    WebClient = table.Column<string>(type: "text", nullable: true),
                    Device = table.Column<string>(type: "text", nullable: true),
                    IpAddress = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserSessions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UserSessions_UserTokens_UserTokenId",
                        column: x => x.UserTokenId,
                        principalSchema: "BusinessKit",
                        principalTable: "UserTokens",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "WorkingPrograms",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ProcessName = table.Column<string>(type: "text", nullable: true),
                    OriginalProcessName = table.Column<string>(type: "text", nullable: true),
                    ProgramSearchOption = table.Column<int>(type: "integer", nullable: false),
                    IsUrl = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    CreationDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkingPrograms", x => x.Id);
                    table.ForeignKey(
                        name: "FK_WorkingPrograms_WorkingProgramGroups_GroupId",
                        column: x => x.GroupId,
                        principalSchema: "BusinessKit",
                        principalTable: "WorkingProgramGroups",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "StorageFiles",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DateCreated = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Extension = table.Column<string>(type: "text", nullable: false),
                    Alias = table.Column<string>(type: "text", nullable: true),
                    Length = table.Column<long>(type: "bigint", nullable: false),
                    FolderId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreateUserId = table.Column<string>(type: "text", nullable: false),
                    DeleteDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeleteUserId = table.Column<string>(type: "text", nullable: true),
                    AiSessionMessageId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StorageFiles", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StorageFiles_AiSessionMessages_AiSessionMessageId",
                        column: x => x.AiSessionMessageId,
                        principalSchema: "BusinessKit",
                        principalTable: "AiSessionMessages",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_StorageFiles_StorageFolders_FolderId",
                        column: x => x.FolderId,
                        principalSchema: "BusinessKit",
                        principalTable: "StorageFolders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "ApprovalStageApprovers",
                schema: "BusinessKit",
                columns: table => new
                {
                    ApprovalStageId = table.Column<Guid>(type: "uuid", nullable: false),
                    ApproverId = table.Column<Guid>(type: "uuid", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApprovalStageApprovers", x => new { x.ApprovalStageId, x.ApproverId });
                    table.ForeignKey(
                        name: "FK_ApprovalStageApprovers_ApprovalStages_ApprovalStageId",
                        column: x => x.ApprovalStageId,
                        principalSchema: "BusinessKit",
                        principalTable: "ApprovalStages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "UserTaskRecords",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TaskRecordSeriesId = table.Column<int>(type: "integer", nullable: true),
                    IsGrayRecord = table.Column<bool>(type: "boolean", nullable: false),
                    IsEnrich = table.Column<bool>(type: "boolean", nullable: false),
                    StartTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SynchronisationId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserTaskRecords", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UserTaskRecords_TaskRecordSeriesList_TaskRecordSeriesId",
                        column: x => x.TaskRecordSeriesId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecordSeriesList",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "ApprovalProcessHistories",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ApprovalProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChangedBy = table.Column<string>(type: "json", nullable: true),
                    Comment = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    ChangedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ActionType = table.Column<int>(type: "integer", nullable: false),
                    ActionPayload = table.Column<string>(type: "json", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApprovalProcessHistories", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ApprovalProcessHistories_ApprovalProcesses_ApprovalProcessId",
                        column: x => x.ApprovalProcessId,
                        principalSchema: "BusinessKit",
                        principalTable: "ApprovalProcesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ApprovalStageRuns",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ApprovalProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                    StageName = table.Column<string>(type: "text", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    ApprovalType = table.Column<int>(type: "integer", nullable: false),
                    SuccessPrinciple = table.Column<int>(type: "integer", nullable: false),
                    PercentageRequired = table.Column<int>(type: "integer", nullable: true),
                    LimitApprovalTime = table.Column<bool>(type: "boolean", nullable: false),
                    BanChangeApprovers = table.Column<bool>(type: "boolean", nullable: false),
                    BanChangeApproverDeputies = table.Column<bool>(type: "boolean", nullable: false),
                    AllowVoteChange = table.Column<bool>(type: "boolean", nullable: false),
                    EndDateTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    AbstainVoteStatus = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApprovalStageRuns", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ApprovalStageRuns_ApprovalProcesses_ApprovalProcessId",
                        column: x => x.ApprovalProcessId,
                        principalSchema: "BusinessKit",
                        principalTable: "ApprovalProcesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "MapComments",
                schema: "ProcessModeling",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOnBranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    AuthorUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    StartX = table.Column<double>(type: "double precision", nullable: true),
                    StartY = table.Column<double>(type: "double precision", nullable: true),
                    EndX = table.Column<double>(type: "double precision", nullable: true),
                    EndY = table.Column<double>(type: "double precision", nullable: true),
                    ParentCommentId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EditedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Text = table.Column<string>(type: "character varying(10000)", maxLength: 10000, nullable: false),
                    Section = table.Column<int>(type: "integer", nullable: false, defaultValue: 0),
                    AuthorRoles = table.Column<int>(type: "integer", nullable: false, defaultValue: 0),
                    IsResolved = table.Column<bool>(type: "boolean", nullable: false),
                    ResolvedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ResolvedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ApprovalActionType = table.Column<int>(type: "integer", nullable: true),
                    ApprovalActionPayloadJson = table.Column<string>(type: "text", nullable: true),
                    LinkedElements = table.Column<string>(type: "jsonb", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MapComments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MapComments_Branches_CreatedOnBranchId",
                        column: x => x.CreatedOnBranchId,
                        principalSchema: "EventStore",
                        principalTable: "Branches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_MapComments_MapComments_ParentCommentId",
                        column: x => x.ParentCommentId,
                        principalSchema: "ProcessModeling",
                        principalTable: "MapComments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_MapComments_Maps_MapId",
                        column: x => x.MapId,
                        principalSchema: "ProcessModeling",
                        principalTable: "Maps",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "PublishedVersions",
                schema: "EventStore",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    PublishedVersionNumber = table.Column<int>(type: "integer", nullable: false),
                    MainStreamVersion = table.Column<long>(type: "bigint", nullable: false),
                    Timestamp = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    SourceBranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsApproved = table.Column<bool>(type: "boolean", nullable: false),
                    PublishedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PublishedVersions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PublishedVersions_Branches_SourceBranchId",
                        column: x => x.SourceBranchId,
                        principalSchema: "EventStore",
                        principalTable: "Branches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_PublishedVersions_Maps_MapId",
                        column: x => x.MapId,
                        principalSchema: "ProcessModeling",
                        principalTable: "Maps",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "NotationConnectorStyles",
                schema: "BusinessKit",
                columns: table => new
                {
                    NotationConnectorId = table.Column<Guid>(type: "uuid", nullable: false),
                    LineColor = table.Column<string>(type: "text", nullable: false),
                    FontColor = table.Column<string>(type: "text", nullable: false),
                    FontSize = table.Column<int>(type: "integer", nullable: false, defaultValue: 12),
                    FontBold = table.Column<bool>(type: "boolean", nullable: false),
                    FontItalic = table.Column<bool>(type: "boolean", nullable: false),
                    FontUnderline = table.Column<bool>(type: "boolean", nullable: false),
                    FontStrikethrough = table.Column<bool>(type: "boolean", nullable: false),
                    LabelBorderVisible = table.Column<bool>(type: "boolean", nullable: false, defaultValue: true),
                    LabelBorderColor = table.Column<string>(type: "text", nullable: false),
                    LabelBackgroundColor = table.Column<string>(type: "text", nullable: false),
                    EdgeType = table.Column<string>(type: "text", nullable: false, defaultValue: "step")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotationConnectorStyles", x => x.NotationConnectorId);
                    table.ForeignKey(
                        name: "FK_NotationConnectorStyles_NotationConnectors_NotationConnecto~",
                        column: x => x.NotationConnectorId,
                        principalSchema: "BusinessKit",
                        principalTable: "NotationConnectors",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "LevelSettingNotationElement",
                schema: "BusinessKit",
                columns: table => new
                {
                    LevelSettingsId = table.Column<int>(type: "integer", nullable: false),
                    NotationElementsId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LevelSettingNotationElement", x => new { x.LevelSettingsId, x.NotationElementsId });
                    table.ForeignKey(
                        name: "FK_LevelSettingNotationElement_LevelSettings_LevelSettingsId",
                        column: x => x.LevelSettingsId,
                        principalSchema: "BusinessKit",
                        principalTable: "LevelSettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_LevelSettingNotationElement_NotationElements_NotationElemen~",
                        column: x => x.NotationElementsId,
                        principalSchema: "BusinessKit",
                        principalTable: "NotationElements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "NodeTemplates",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    IsChildNodesActivated = table.Column<bool>(type: "boolean", nullable: false),
                    IsPropertiesActivated = table.Column<bool>(type: "boolean", nullable: false),
                    LayoutType = table.Column<int>(type: "integer", nullable: false),
                    NodeFormTemplateId = table.Column<int>(type: "integer", nullable: true),
                    LevelId = table.Column<int>(type: "integer", nullable: true),
                    NotationElementId = table.Column<int>(type: "integer", nullable: true),
                    PaperType = table.Column<int>(type: "integer", nullable: true),
                    PaperEnabled = table.Column<bool>(type: "boolean", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NodeTemplates", x => x.Id);
                    table.ForeignKey(
                        name: "FK_NodeTemplates_LevelSettings_LevelId",
                        column: x => x.LevelId,
                        principalSchema: "BusinessKit",
                        principalTable: "LevelSettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_NodeTemplates_NodeFormTemplates_NodeFormTemplateId",
                        column: x => x.NodeFormTemplateId,
                        principalSchema: "BusinessKit",
                        principalTable: "NodeFormTemplates",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_NodeTemplates_NotationElements_NotationElementId",
                        column: x => x.NotationElementId,
                        principalSchema: "BusinessKit",
                        principalTable: "NotationElements",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "RecordingRuleProhibitionExceptions",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ExceptionFilter = table.Column<PolicyFilter>(type: "jsonb", nullable: false),
                    ProhibitionId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecordingRuleProhibitionExceptions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RecordingRuleProhibitionExceptions_RecordingRuleProhibition~",
                        column: x => x.ProhibitionId,
                        principalSchema: "BusinessKit",
                        principalTable: "RecordingRuleProhibitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DataSetFields",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Alias = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    DataType = table.Column<string>(type: "text", nullable: false),
                    IsPrimaryKey = table.Column<bool>(type: "boolean", nullable: false),
                    DataSetId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsPartOfCompositePrimaryKey = table.Column<bool>(type: "boolean", nullable: false),
                    IsRequired = table.Column<bool>(type: "boolean", nullable: false),
                    IsUnique = table.Column<bool>(type: "boolean", nullable: false),
                    DisplayOrder = table.Column<int>(type: "integer", nullable: false),
                    DefaultValue = table.Column<string>(type: "text", nullable: true),
                    IsMain = table.Column<bool>(type: "boolean", nullable: false),
                    IsForeignKey = table.Column<bool>(type: "boolean", nullable: false),
                    IsPartOfCompositeForeignKey = table.Column<bool>(type: "boolean", nullable: false),
                    IsTemplateField = table.Column<bool>(type: "boolean", nullable: false),
                    AllowedValues = table.Column<List<string>>(type: "text[]", nullable: true),
                    DatasetIdForCompositeForeignKey = table.Column<Guid>(type: "uuid", nullable: true),
                    FieldIdForCompositeForeignKey = table.Column<Guid>(type: "uuid", nullable: true),
                    OldDynamicFieldName = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetFields", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DataSetFields_DataSets_DataSetId",
                        column: x => x.DataSetId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DataSetObjectSources",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DataSetId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetObjectSources", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DataSetObjectSources_DataSets_DataSetId",
                        column: x => x.DataSetId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DataSetRelationships",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentDataSetId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChildDataSetId = table.Column<Guid>(type: "uuid", nullable: false),
                    RelationDatasetId = table.Column<Guid>(type: "uuid", nullable: true),
                    RelationshipType = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetRelationships", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DataSetRelationships_DataSets_ChildDataSetId",
                        column: x => x.ChildDataSetId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSets",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_DataSetRelationships_DataSets_ParentDataSetId",
                        column: x => x.ParentDataSetId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSets",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_DataSetRelationships_DataSets_RelationDatasetId",
                        column: x => x.RelationDatasetId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSets",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "DataSetTagRelationships",
                schema: "BusinessKit",
                columns: table => new
                {
                    DataSetId = table.Column<Guid>(type: "uuid", nullable: false),
                    DataSetTagId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetTagRelationships", x => new { x.DataSetId, x.DataSetTagId });
                    table.ForeignKey(
                        name: "FK_DataSetTagRelationships_DataSetTags_DataSetTagId",
                        column: x => x.DataSetTagId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetTags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DataSetTagRelationships_DataSets_DataSetId",
                        column: x => x.DataSetId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DynamicFields",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Alias = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    BaseTypeId = table.Column<int>(type: "integer", nullable: true),
                    DynamicTableId = table.Column<Guid>(type: "uuid", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    IsKey = table.Column<bool>(type: "boolean", nullable: false),
                    IsMain = table.Column<bool>(type: "boolean", nullable: false),
                    Visible = table.Column<bool>(type: "boolean", nullable: false),
                    Priority = table.Column<int>(type: "integer", nullable: false),
                    IsRequired = table.Column<bool>(type: "boolean", nullable: false),
                    IsUnique = table.Column<bool>(type: "boolean", nullable: false),
                    AllowedValues = table.Column<List<string>>(type: "text[]", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicFields", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DynamicFields_BaseTypes_BaseTypeId",
                        column: x => x.BaseTypeId,
                        principalSchema: "BusinessKit",
                        principalTable: "BaseTypes",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_DynamicFields_DynamicTables_DynamicTableId",
                        column: x => x.DynamicTableId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicTables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DynamicTableTagRelationships",
                schema: "BusinessKit",
                columns: table => new
                {
                    DynamicTableId = table.Column<Guid>(type: "uuid", nullable: false),
                    DynamicTableTagId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicTableTagRelationships", x => new { x.DynamicTableId, x.DynamicTableTagId });
                    table.ForeignKey(
                        name: "FK_DynamicTableTagRelationships_DynamicTableTags_DynamicTableT~",
                        column: x => x.DynamicTableTagId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicTableTags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DynamicTableTagRelationships_DynamicTables_DynamicTableId",
                        column: x => x.DynamicTableId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicTables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "WorkingProgramWorkingProgramDepartment",
                schema: "BusinessKit",
                columns: table => new
                {
                    DepartmentsId = table.Column<string>(type: "text", nullable: false),
                    ProgramsId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkingProgramWorkingProgramDepartment", x => new { x.DepartmentsId, x.ProgramsId });
                    table.ForeignKey(
                        name: "FK_WorkingProgramWorkingProgramDepartment_WorkingProgramDepart~",
                        column: x => x.DepartmentsId,
                        principalSchema: "BusinessKit",
                        principalTable: "WorkingProgramDepartments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_WorkingProgramWorkingProgramDepartment_WorkingPrograms_Prog~",
                        column: x => x.ProgramsId,
                        principalSchema: "BusinessKit",
                        principalTable: "WorkingPrograms",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ApprovalStageDeputies",
                schema: "BusinessKit",
                columns: table => new
                {
                    ApprovalStageId = table.Column<Guid>(type: "uuid", nullable: false),
                    ApproverId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeputyId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApprovalStageDeputies", x => new { x.ApprovalStageId, x.ApproverId, x.DeputyId });
                    table.ForeignKey(
                        name: "FK_ApprovalStageDeputies_ApprovalStageApprovers_ApprovalStageI~",
                        columns: x => new { x.ApprovalStageId, x.ApproverId },
                        principalSchema: "BusinessKit",
                        principalTable: "ApprovalStageApprovers",
                        principalColumns: new[] { "ApprovalStageId", "ApproverId" },
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ApprovalApproverRuns",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ApprovalStageRunId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    ApproverId = table.Column<Guid>(type: "uuid", nullable: false),
                    Deputies = table.Column<Guid[]>(type: "uuid[]", nullable: true),
                    Order = table.Column<int>(type: "integer", nullable: false),
                    HasApproved = table.Column<bool>(type: "boolean", nullable: true),
                    DecisionOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApprovalApproverRuns", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ApprovalApproverRuns_ApprovalStageRuns_ApprovalStageRunId",
                        column: x => x.ApprovalStageRunId,
                        principalSchema: "BusinessKit",
                        principalTable: "ApprovalStageRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AllocationSettings",
                schema: "ProcessModeling",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    InputFormat = table.Column<string>(type: "text", nullable: false),
                    MinProcessLevelNumber = table.Column<int>(type: "integer", nullable: false, defaultValue: 1),
                    BaseFtePropertyFieldId = table.Column<Guid>(type: "uuid", nullable: true),
                    Coefficient = table.Column<decimal>(type: "numeric", nullable: false, defaultValue: 1.0m)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AllocationSettings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AllocationSettings_DataSetFields_BaseFtePropertyFieldId",
                        column: x => x.BaseFtePropertyFieldId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            migrationBuilder.CreateTable(
                name: "DataSetObjectSourceNotationElements",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DataSetObjectSourceId = table.Column<Guid>(type: "uuid", nullable: false),
                    NotationId = table.Column<int>(type: "integer", nullable: false),
                    NotationElementId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetObjectSourceNotationElements", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DataSetObjectSourceNotationElements_DataSetObjectSources_Da~",
                        column: x => x.DataSetObjectSourceId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetObjectSources",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DataSetObjectSourceNotationElements_NotationElements_Notati~",
                        column: x => x.NotationElementId,
                        principalSchema: "BusinessKit",
                        principalTable: "NotationElements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DataSetObjectSourceNotationElements_Notations_NotationId",
                        column: x => x.NotationId,
                        principalSchema: "BusinessKit",
                        principalTable: "Notations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DataSetRelationshipChildFields",
                schema: "BusinessKit",
                columns: table => new
                {
                    ChildFieldsId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChildRelationshipsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetRelationshipChildFields", x => new { x.ChildFieldsId, x.ChildRelationshipsId });
                    table.ForeignKey(
                        name: "FK_DataSetRelationshipChildFields_DataSetFields_ChildFieldsId",
                        column: x => x.ChildFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DataSetRelationshipChildFields_DataSetRelationships_ChildRe~",
                        column: x => x.ChildRelationshipsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetRelationships",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DataSetRelationshipParentFields",
                schema: "BusinessKit",
                columns: table => new
                {
                    ParentFieldsId = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentRelationshipsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetRelationshipParentFields", x => new { x.ParentFieldsId, x.ParentRelationshipsId });
                    table.ForeignKey(
                        name: "FK_DataSetRelationshipParentFields_DataSetFields_ParentFieldsId",
                        column: x => x.ParentFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DataSetRelationshipParentFields_DataSetRelationships_Parent~",
                        column: x => x.ParentRelationshipsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetRelationships",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "RelationDatasetChildFields",
                schema: "BusinessKit",
                columns: table => new
                {
                    RelationDatasetChildFieldRelationshipsId = table.Column<Guid>(type: "uuid", nullable: false),
                    RelationDatasetChildFieldsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RelationDatasetChildFields", x => new { x.RelationDatasetChildFieldRelationshipsId, x.RelationDatasetChildFieldsId });
                    table.ForeignKey(
                        name: "FK_RelationDatasetChildFields_DataSetFields_RelationDatasetChi~",
                        column: x => x.RelationDatasetChildFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RelationDatasetChildFields_DataSetRelationships_RelationDat~",
                        column: x => x.RelationDatasetChildFieldRelationshipsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetRelationships",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "RelationDatasetParentFields",
                schema: "BusinessKit",
                columns: table => new
                {
                    RelationDatasetParentFieldRelationshipsId = table.Column<Guid>(type: "uuid", nullable: false),
                    RelationDatasetParentFieldsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RelationDatasetParentFields", x => new { x.RelationDatasetParentFieldRelationshipsId, x.RelationDatasetParentFieldsId });
                    table.ForeignKey(
                        name: "FK_RelationDatasetParentFields_DataSetFields_RelationDatasetPa~",
                        column: x => x.RelationDatasetParentFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RelationDatasetParentFields_DataSetRelationships_RelationDa~",
                        column: x => x.RelationDatasetParentFieldRelationshipsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetRelationships",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DynamicCells",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DynamicFieldId = table.Column<Guid>(type: "uuid", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: true),
                    SourceCellId = table.Column<Guid>(type: "uuid", nullable: true),
                    RowIndex = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicCells", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DynamicCells_DynamicCells_SourceCellId",
                        column: x => x.SourceCellId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicCells",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_DynamicCells_DynamicFields_DynamicFieldId",
                        column: x => x.DynamicFieldId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ModelRelationships",
                schema: "BusinessKit",
                columns: table => new
                {
                    LeftFieldId = table.Column<Guid>(type: "uuid", nullable: false),
                    RightFieldId = table.Column<Guid>(type: "uuid", nullable: false),
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ModelRelationshipType = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ModelRelationships", x => new { x.LeftFieldId, x.RightFieldId });
                    table.ForeignKey(
                        name: "FK_ModelRelationships_DynamicFields_LeftFieldId",
                        column: x => x.LeftFieldId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_ModelRelationships_DynamicFields_RightFieldId",
                        column: x => x.RightFieldId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "QueryTemplate",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DynamicTableId = table.Column<Guid>(type: "uuid", nullable: true),
                    AdditionalFieldId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsCascade = table.Column<bool>(type: "boolean", nullable: false),
                    UnlimitedOutputValues = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_QueryTemplate", x => x.Id);
                    table.ForeignKey(
                        name: "FK_QueryTemplate_DynamicFields_AdditionalFieldId",
                        column: x => x.AdditionalFieldId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicFields",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_QueryTemplate_DynamicTables_DynamicTableId",
                        column: x => x.DynamicTableId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicTables",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "StructureNode",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DynamicCellId = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StructureNode", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StructureNode_DynamicCells_DynamicCellId",
                        column: x => x.DynamicCellId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicCells",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_StructureNode_StructureNode_ParentId",
                        column: x => x.ParentId,
                        principalSchema: "BusinessKit",
                        principalTable: "StructureNode",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            migrationBuilder.CreateTable(
                name: "DynamicFieldModelRelationship",
                schema: "BusinessKit",
                columns: table => new
                {
                    BindedFieldsId = table.Column<Guid>(type: "uuid", nullable: false),
                    BindedRelationsLeftFieldId = table.Column<Guid>(type: "uuid", nullable: false),
                    BindedRelationsRightFieldId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicFieldModelRelationship", x => new { x.BindedFieldsId, x.BindedRelationsLeftFieldId, x.BindedRelationsRightFieldId });
                    table.ForeignKey(
                        name: "FK_DynamicFieldModelRelationship_DynamicFields_BindedFieldsId",
                        column: x => x.BindedFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DynamicFieldModelRelationship_ModelRelationships_BindedRela~",
                        columns: x => new { x.BindedRelationsLeftFieldId, x.BindedRelationsRightFieldId },
                        principalSchema: "BusinessKit",
                        principalTable: "ModelRelationships",
                        principalColumns: new[] { "LeftFieldId", "RightFieldId" },
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DynamicFieldQueryTemplate",
                schema: "BusinessKit",
                columns: table => new
                {
                    DynamicFieldsId = table.Column<Guid>(type: "uuid", nullable: false),
                    QueryTemplatesId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DynamicFieldQueryTemplate", x => new { x.DynamicFieldsId, x.QueryTemplatesId });
                    table.ForeignKey(
                        name: "FK_DynamicFieldQueryTemplate_DynamicFields_DynamicFieldsId",
                        column: x => x.DynamicFieldsId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_DynamicFieldQueryTemplate_QueryTemplate_QueryTemplatesId",
                        column: x => x.QueryTemplatesId,
                        principalSchema: "BusinessKit",
                        principalTable: "QueryTemplate",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ActivityEvents",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TaskRecorderId = table.Column<int>(type: "integer", nullable: true),
                    EventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    PreviousEventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ProcessName = table.Column<string>(type: "text", nullable: true),
                    ActiveWindow = table.Column<string>(type: "text", nullable: true),
                    IsBrowser = table.Column<bool>(type: "boolean", nullable: false),
                    ClickCount = table.Column<int>(type: "integer", nullable: false),
                    KeystrokesCount = table.Column<int>(type: "integer", nullable: false),
                    Distance = table.Column<int>(type: "integer", nullable: false),
                    ExecutablePath = table.Column<string>(type: "text", nullable: true),
                    VersionApp = table.Column<string>(type: "text", nullable: true),
                    CpuUsage = table.Column<float>(type: "real", nullable: true),
                    MemoryUsage = table.Column<float>(type: "real", nullable: true),
                    WorkingProgramId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActivityEvents", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ActivityEvents_WorkingPrograms_WorkingProgramId",
                        column: x => x.WorkingProgramId,
                        principalSchema: "BusinessKit",
                        principalTable: "WorkingPrograms",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "CanvasPropertyDisplayItems",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SettingId = table.Column<int>(type: "integer", nullable: false),
                    PropertyTemplateId = table.Column<int>(type: "integer", nullable: false),
                    Color = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CanvasPropertyDisplayItems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CanvasPropertyDisplayItems_CanvasPropertyDisplaySettings_Se~",
                        column: x => x.SettingId,
                        principalSchema: "BusinessKit",
                        principalTable: "CanvasPropertyDisplaySettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DataCollectionRuleTaskRecorder",
                schema: "BusinessKit",
                columns: table => new
                {
                    DataCollectionRulesId = table.Column<Guid>(type: "uuid", nullable: false),
                    TaskRecordersId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataCollectionRuleTaskRecorder", x => new { x.DataCollectionRulesId, x.TaskRecordersId });
                    table.ForeignKey(
                        name: "FK_DataCollectionRuleTaskRecorder_DataCollectionRules_DataColl~",
                        column: x => x.DataCollectionRulesId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataCollectionRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DataSetObjectSourcePropertyMappings",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DataSetObjectSourceId = table.Column<Guid>(type: "uuid", nullable: false),
                    PropertyTemplateId = table.Column<int>(type: "integer", nullable: false),
                    DataSetFieldId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetObjectSourcePropertyMappings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DataSetObjectSourcePropertyMappings_DataSetFields_DataSetFi~",
                        column: x => x.DataSetFieldId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_DataSetObjectSourcePropertyMappings_DataSetObjectSources_Da~",
                        column: x => x.DataSetObjectSourceId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetObjectSources",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "DataSetPropertyTemplates",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PropertyTemplateId = table.Column<int>(type: "integer", nullable: false),
                    DataSetId = table.Column<Guid>(type: "uuid", nullable: false),
                    AdditionalFieldId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsCascade = table.Column<bool>(type: "boolean", nullable: false),
                    UnlimitedOutputValues = table.Column<bool>(type: "boolean", nullable: false),
                    ShowMainColumnTitle = table.Column<bool>(type: "boolean", nullable: false),
                    ShowAdditionalColumnTitle = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataSetPropertyTemplates", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DataSetPropertyTemplates_DataSetFields_AdditionalFieldId",
                        column: x => x.AdditionalFieldId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSetFields",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_DataSetPropertyTemplates_DataSets_DataSetId",
                        column: x => x.DataSetId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "EntityAccessRequests",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    RequestedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    RequestedBy = table.Column<string>(type: "text", nullable: false),
                    Comment = table.Column<string>(type: "character varying(250)", maxLength: 250, nullable: true),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    discriminator = table.Column<string>(type: "character varying(21)", maxLength: 21, nullable: false),
                    DataSetId = table.Column<Guid>(type: "uuid", nullable: true),
                    MapId = table.Column<Guid>(type: "uuid", nullable: true),
                    PropertyTemplateId = table.Column<int>(type: "integer", nullable: true),
                    TaskRecordSeriesId = table.Column<int>(type: "integer", nullable: true),
                    TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EntityAccessRequests", x => x.Id);
                    table.ForeignKey(
                        name: "FK_EntityAccessRequests_DataSets_DataSetId",
                        column: x => x.DataSetId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_EntityAccessRequests_Maps_MapId",
                        column: x => x.MapId,
                        principalSchema: "ProcessModeling",
                        principalTable: "Maps",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_EntityAccessRequests_TaskRecordSeriesList_TaskRecordSeriesId",
                        column: x => x.TaskRecordSeriesId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecordSeriesList",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "EntityShares",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SharedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SharedBy = table.Column<string>(type: "text", nullable: false),
                    SharedTo = table.Column<string>(type: "text", nullable: false),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    discriminator = table.Column<string>(type: "character varying(21)", maxLength: 21, nullable: false),
                    BusinessProcessId = table.Column<Guid>(type: "uuid", nullable: true),
                    DataSetId = table.Column<Guid>(type: "uuid", nullable: true),
                    MapId = table.Column<Guid>(type: "uuid", nullable: true),
                    PropertyTemplateId = table.Column<int>(type: "integer", nullable: true),
                    TaskRecordSeriesId = table.Column<int>(type: "integer", nullable: true),
                    TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EntityShares", x => x.Id);
                    table.ForeignKey(
                        name: "FK_EntityShares_DataSets_DataSetId",
                        column: x => x.DataSetId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_EntityShares_Maps_MapId",
                        column: x => x.MapId,
                        principalSchema: "ProcessModeling",
                        principalTable: "Maps",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_EntityShares_TaskRecordSeriesList_TaskRecordSeriesId",
                        column: x => x.TaskRecordSeriesId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecordSeriesList",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "FteProcessesEstimate",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    Input = table.Column<bool>(type: "boolean", nullable: false),
                    InputAgreed = table.Column<bool>(type: "boolean", nullable: false),
                    InputGrade = table.Column<int>(type: "integer", nullable: false),
                    StepsCount = table.Column<string>(type: "text", nullable: true),
                    DecisionsCount = table.Column<string>(type: "text", nullable: true),
                    EstimateComplexity = table.Column<double>(type: "double precision", nullable: false),
                    Benefit = table.Column<string>(type: "text", nullable: true),
                    TransactionsCount = table.Column<int>(type: "integer", nullable: false),
                    Forecast = table.Column<string>(type: "text", nullable: true),
                    TransactionsIncrease = table.Column<bool>(type: "boolean", nullable: false),
                    DurationWithoutSystemTimeout = table.Column<double>(type: "double precision", nullable: false),
                    DurationSystemTimeout = table.Column<double>(type: "double precision", nullable: false),
                    EmployeesCount = table.Column<int>(type: "integer", nullable: false),
                    AutomationLevel = table.Column<double>(type: "double precision", nullable: false),
                    CasesAutomationLevel = table.Column<double>(type: "double precision", nullable: false),
                    IsSla = table.Column<bool>(type: "boolean", nullable: true),
                    SlaTerm = table.Column<int>(type: "integer", nullable: true),
                    IsNotNewProcess = table.Column<bool>(type: "boolean", nullable: true),
                    AutomationComplexity = table.Column<int>(type: "integer", nullable: false),
                    Fte = table.Column<double>(type: "double precision", nullable: false),
                    CoefficientAutomation = table.Column<int>(type: "integer", nullable: false),
                    ExpertAssessmentAutomation = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FteProcessesEstimate", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "FTEProcessSystem",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    ReadyScripts = table.Column<bool>(type: "boolean", nullable: false),
                    TypeInteraction = table.Column<string>(type: "text", nullable: true),
                    TestData = table.Column<bool>(type: "boolean", nullable: false),
                    SystemGrade = table.Column<double>(type: "double precision", nullable: false),
                    FteProcessId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FTEProcessSystem", x => x.Id);
                    table.ForeignKey(
                        name: "FK_FTEProcessSystem_FteProcessesEstimate_FteProcessId",
                        column: x => x.FteProcessId,
                        principalSchema: "BusinessKit",
                        principalTable: "FteProcessesEstimate",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "MapTaskRecorderProjects",
                schema: "ProcessModeling",
                columns: table => new
                {
                    MapId = table.Column<Guid>(type: "uuid", nullable: false),
                    TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MapTaskRecorderProjects", x => new { x.MapId, x.TaskRecorderProjectId });
                    table.ForeignKey(
                        name: "FK_MapTaskRecorderProjects_Maps_MapId",
                        column: x => x.MapId,
                        principalSchema: "ProcessModeling",
                        principalTable: "Maps",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "MatadataEvents",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    TaskRecordId = table.Column<int>(type: "integer", nullable: true),
                    UserTaskRecordId = table.Column<int>(type: "integer", nullable: true),
                    UserName = table.Column<string>(type: "text", nullable: true),
                    MachineName = table.Column<string>(type: "text", nullable: true),
                    Guid = table.Column<string>(type: "text", nullable: true),
                    OsVersion = table.Column<string>(type: "text", nullable: true),
                    RecorderVersion = table.Column<string>(type: "text", nullable: true),
                    ScreenHeight = table.Column<int>(type: "integer", nullable: false),
                    ScreenWidth = table.Column<int>(type: "integer", nullable: false),
                    RecorderId = table.Column<int>(type: "integer", nullable: true),
                    NetworkIps = table.Column<string>(type: "text", nullable: true),
                    TaskRecorderProjectLogEventId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MatadataEvents", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MatadataEvents_UserTaskRecords_UserTaskRecordId",
                        column: x => x.UserTaskRecordId,
                        principalSchema: "BusinessKit",
                        principalTable: "UserTaskRecords",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "UserEvents",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EventType = table.Column<int>(type: "integer", nullable: false),
                    EventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ProcessName = table.Column<string>(type: "text", nullable: true),
                    WindowTitle = table.Column<string>(type: "text", nullable: true),
                    ControlType = table.Column<string>(type: "text", nullable: true),
                    ControlContent = table.Column<string>(type: "text", nullable: true),
                    ScreenshotId = table.Column<Guid>(type: "uuid", nullable: true),
                    AdditionalInfo = table.Column<string>(type: "jsonb", nullable: true),
                    XPath = table.Column<string>(type: "text", nullable: true),
                    EventMask = table.Column<string>(type: "text", nullable: true),
                    X = table.Column<int>(type: "integer", nullable: false),
                    Y = table.Column<int>(type: "integer", nullable: false),
                    MetadataId = table.Column<int>(type: "integer", nullable: true),
                    UserTaskRecordId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserEvents", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UserEvents_MatadataEvents_MetadataId",
                        column: x => x.MetadataId,
                        principalSchema: "BusinessKit",
                        principalTable: "MatadataEvents",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_UserEvents_UserTaskRecords_UserTaskRecordId",
                        column: x => x.UserTaskRecordId,
                        principalSchema: "BusinessKit",
                        principalTable: "UserTaskRecords",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "MonitorLicenseHistoryRecords",
                schema: "Licensing",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    HistoryMonitorName = table.Column<string>(type: "text", nullable: true),
                    LicenseId = table.Column<int>(type: "integer", nullable: false),
                    MonitorId = table.Column<int>(type: "integer", nullable: false),
                    ActivationDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DeactivateDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitorLicenseHistoryRecords", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "MonitorLicenses",
                schema: "Licensing",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    LicenseFile = table.Column<string>(type: "text", nullable: true),
                    LicenseUID = table.Column<string>(type: "text", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    StartDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    BlockedUntil = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LicenseHash = table.Column<string>(type: "text", nullable: true),
                    LicenseType = table.Column<int>(type: "integer", nullable: false),
                    LicenseStatus = table.Column<int>(type: "integer", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    TaskRecorderId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitorLicenses", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "NodeTemplatePropertyTemplate",
                schema: "BusinessKit",
                columns: table => new
                {
                    NodeTemplatesId = table.Column<int>(type: "integer", nullable: false),
                    PropertyTemplatesId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NodeTemplatePropertyTemplate", x => new { x.NodeTemplatesId, x.PropertyTemplatesId });
                    table.ForeignKey(
                        name: "FK_NodeTemplatePropertyTemplate_NodeTemplates_NodeTemplatesId",
                        column: x => x.NodeTemplatesId,
                        principalSchema: "BusinessKit",
                        principalTable: "NodeTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "NotationConnectorPropertyTemplate",
                schema: "BusinessKit",
                columns: table => new
                {
                    NotationConnectorId = table.Column<Guid>(type: "uuid", nullable: false),
                    PropertyTemplatesId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotationConnectorPropertyTemplate", x => new { x.NotationConnectorId, x.PropertyTemplatesId });
                    table.ForeignKey(
                        name: "FK_NotationConnectorPropertyTemplate_NotationConnectors_Notati~",
                        column: x => x.NotationConnectorId,
                        principalSchema: "BusinessKit",
                        principalTable: "NotationConnectors",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "NotationElementPropertyTemplate",
                schema: "BusinessKit",
                columns: table => new
                {
                    NotationElementsId = table.Column<int>(type: "integer", nullable: false),
                    PropertyTemplatesId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotationElementPropertyTemplate", x => new { x.NotationElementsId, x.PropertyTemplatesId });
                    table.ForeignKey(
                        name: "FK_NotationElementPropertyTemplate_NotationElements_NotationEl~",
                        column: x => x.NotationElementsId,
                        principalSchema: "BusinessKit",
                        principalTable: "NotationElements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ProcessSearchSettings",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EnabledAutoUpdate = table.Column<bool>(type: "boolean", nullable: false),
                    MinDurationSeconds = table.Column<long>(type: "bigint", nullable: false),
                    MaxDurationSeconds = table.Column<long>(type: "bigint", nullable: false),
                    MinEventsLength = table.Column<int>(type: "integer", nullable: false),
                    MaxEventsLength = table.Column<int>(type: "integer", nullable: false),
                    MaxGapEventsLength = table.Column<int>(type: "integer", nullable: false),
                    ProcessNames = table.Column<string[]>(type: "text[]", nullable: true),
                    SimilarityThreshold = table.Column<int>(type: "integer", nullable: false),
                    EventMaskId = table.Column<int>(type: "integer", nullable: true),
                    SearchOnlyStartSequence = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProcessSearchSettings", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderProjects",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    PsuFactor = table.Column<int>(type: "integer", nullable: true),
                    IsArchived = table.Column<bool>(type: "boolean", nullable: false),
                    SourceProjectId = table.Column<Guid>(type: "uuid", nullable: true),
                    SourceProjectBranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    MarkupType = table.Column<int>(type: "integer", nullable: false),
                    PaginationConstraint_Name = table.Column<string>(type: "text", nullable: true),
                    PsuFact = table.Column<float>(type: "real", nullable: false),
                    DashboardSourceUrl = table.Column<string>(type: "text", nullable: true),
                    SearchSettingsId = table.Column<int>(type: "integer", nullable: false),
                    ActionCatalogId = table.Column<Guid>(type: "uuid", nullable: true),
                    ActionCatalogFieldId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "uuid", nullable: true),
                    CreationId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderProjects", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjects_DataSets_ActionCatalogId",
                        column: x => x.ActionCatalogId,
                        principalSchema: "BusinessKit",
                        principalTable: "DataSets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjects_ProcessSearchSettings_SearchSettingsId",
                        column: x => x.SearchSettingsId,
                        principalSchema: "BusinessKit",
                        principalTable: "ProcessSearchSettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "UserEventMaskSetting",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EventType = table.Column<bool>(type: "boolean", nullable: false),
                    ProcessName = table.Column<bool>(type: "boolean", nullable: false),
                    WindowTitle = table.Column<bool>(type: "boolean", nullable: false),
                    ControlType = table.Column<bool>(type: "boolean", nullable: false),
                    ControlContent = table.Column<bool>(type: "boolean", nullable: false),
                    EventMask = table.Column<string>(type: "text", nullable: true),
                    ProcessSearchSettingsId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserEventMaskSetting", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UserEventMaskSetting_ProcessSearchSettings_ProcessSearchSet~",
                        column: x => x.ProcessSearchSettingsId,
                        principalSchema: "BusinessKit",
                        principalTable: "ProcessSearchSettings",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "TaskMiningHypothesis",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Title = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    Recommendation = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: false),
                    Justification = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: false),
                    IsApproved = table.Column<bool>(type: "boolean", nullable: true),
                    IsAI = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskMiningHypothesis", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaskMiningHypothesis_TaskRecorderProjects_TaskRecorderProje~",
                        column: x => x.TaskRecorderProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderProjectActions",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    OptionalParams = table.Column<List<string>>(type: "text[]", nullable: true),
                    IsAutoGeneratedAction = table.Column<bool>(type: "boolean", nullable: false),
                    ActionType = table.Column<int>(type: "integer", nullable: false),
                    ProcessName = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderProjectActions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjectActions_TaskRecorderProjects_ProjectId",
                        column: x => x.ProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderProjectLogs",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LogDuration = table.Column<TimeSpan>(type: "interval", nullable: false),
                    TaskRecordProjectId = table.Column<Guid>(type: "uuid", nullable: false),
                    SourceRecordId = table.Column<int>(type: "integer", nullable: true),
                    ActionsMarked = table.Column<bool>(type: "boolean", nullable: false),
                    ActionsMarkedDateTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SettingsId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderProjectLogs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjectLogs_TaskRecorderProjectLogSettings_Sett~",
                        column: x => x.SettingsId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjectLogSettings",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjectLogs_TaskRecorderProjects_TaskRecordProj~",
                        column: x => x.TaskRecordProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjectLogs_UserTaskRecords_SourceRecordId",
                        column: x => x.SourceRecordId,
                        principalSchema: "BusinessKit",
                        principalTable: "UserTaskRecords",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecordSeriesTaskRecorderProject",
                schema: "BusinessKit",
                columns: table => new
                {
                    TaskRecordSeriesListId = table.Column<int>(type: "integer", nullable: false),
                    TaskRecorderProjectsId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecordSeriesTaskRecorderProject", x => new { x.TaskRecordSeriesListId, x.TaskRecorderProjectsId });
                    table.ForeignKey(
                        name: "FK_TaskRecordSeriesTaskRecorderProject_TaskRecordSeriesList_Ta~",
                        column: x => x.TaskRecordSeriesListId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecordSeriesList",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TaskRecordSeriesTaskRecorderProject_TaskRecorderProjects_Ta~",
                        column: x => x.TaskRecorderProjectsId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "UniversalRecorderLogs",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LogDuration = table.Column<TimeSpan>(type: "interval", nullable: false),
                    SourceRecordId = table.Column<int>(type: "integer", nullable: false),
                    ProjectId = table.Column<Guid>(type: "uuid", nullable: true),
                    MarkedActionsCount = table.Column<int>(type: "integer", nullable: false),
                    EventsCount = table.Column<int>(type: "integer", nullable: false),
                    MarkedEventsCount = table.Column<int>(type: "integer", nullable: false),
                    ProcessesFoundCount = table.Column<int>(type: "integer", nullable: false),
                    TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UniversalRecorderLogs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UniversalRecorderLogs_TaskRecorderProjects_TaskRecorderProj~",
                        column: x => x.TaskRecorderProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderProjectActionsTemplates",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ActionId = table.Column<Guid>(type: "uuid", nullable: false),
                    SecondsCost = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderProjectActionsTemplates", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjectActionsTemplates_TaskRecorderProjectActi~",
                        column: x => x.ActionId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjectActions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderProjectLogEvents",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: true),
                    EventId = table.Column<int>(type: "integer", nullable: false),
                    EventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Info = table.Column<string>(type: "text", nullable: true),
                    TargetName = table.Column<string>(type: "text", nullable: true),
                    EventMask = table.Column<string>(type: "text", nullable: true),
                    ProcessName = table.Column<string>(type: "text", nullable: true),
                    MarkedEventNodeId = table.Column<Guid>(type: "uuid", nullable: true),
                    ScreenshotId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsHidden = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false),
                    IsOptional = table.Column<bool>(type: "boolean", nullable: false),
                    SourceLogId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsMatching = table.Column<bool>(type: "boolean", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    TargetNodeId = table.Column<Guid>(type: "uuid", nullable: true),
                    TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderProjectLogEvents", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjectLogEvents_TaskRecorderEventTargetNode_Ta~",
                        column: x => x.TargetNodeId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderEventTargetNode",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjectLogEvents_TaskRecorderProjectLogs_Source~",
                        column: x => x.SourceLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjectLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjectLogEvents_TaskRecorderProjects_TaskRecor~",
                        column: x => x.TaskRecorderProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorders",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    GuidIdentifier = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Description = table.Column<string>(type: "text", nullable: true),
                    CreationTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastSeen = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastActivityDarkAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastActivityTickAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Department = table.Column<string>(type: "text", nullable: true),
                    Position = table.Column<string>(type: "text", nullable: true),
                    Employee = table.Column<string>(type: "text", nullable: true),
                    LinkedToOhsStatus = table.Column<int>(type: "integer", nullable: false),
                    DepartmentId = table.Column<string>(type: "text", nullable: true),
                    PositionId = table.Column<string>(type: "text", nullable: true),
                    EmployeeId = table.Column<string>(type: "text", nullable: true),
                    Version = table.Column<string>(type: "text", nullable: true),
                    LinkedToMonitorId = table.Column<int>(type: "integer", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    RecorderTimeZone = table.Column<string>(type: "text", nullable: true),
                    HasDataIssues = table.Column<bool>(type: "boolean", nullable: false),
                    SecretCode = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    MachineName = table.Column<string>(type: "text", nullable: true),
                    DeviceId = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    UserIdentifier = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    UserSid = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    ExternalCalendarUrl = table.Column<string>(type: "text", nullable: true),
                    LastSynced = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DataModelId = table.Column<int>(type: "integer", nullable: true),
                    LicensedMode = table.Column<int>(type: "integer", nullable: false),
                    UniversalRecorderLogId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorders", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaskRecorders_TaskRecorderDataModel_DataModelId",
                        column: x => x.DataModelId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderDataModel",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_TaskRecorders_TaskRecorders_LinkedToMonitorId",
                        column: x => x.LinkedToMonitorId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_TaskRecorders_UniversalRecorderLogs_UniversalRecorderLogId",
                        column: x => x.UniversalRecorderLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "UniversalRecorderLogs",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "TaskRecordProjectTaskTemplateEvent",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ActionTemplateId = table.Column<Guid>(type: "uuid", nullable: false),
                    EventId = table.Column<Guid>(type: "uuid", nullable: true),
                    Type = table.Column<string>(type: "text", nullable: true),
                    Info = table.Column<string>(type: "text", nullable: true),
                    TargetName = table.Column<string>(type: "text", nullable: true),
                    EventMask = table.Column<string>(type: "text", nullable: true),
                    IsOptional = table.Column<bool>(type: "boolean", nullable: false),
                    HasParamsMask = table.Column<bool>(type: "boolean", nullable: false),
                    SortSequence = table.Column<int>(type: "integer", nullable: false),
                    TaskRecorderProjectActionTemplateId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecordProjectTaskTemplateEvent", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaskRecordProjectTaskTemplateEvent_TaskRecorderProjectActio~",
                        column: x => x.TaskRecorderProjectActionTemplateId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjectActionsTemplates",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderProjectLogNodes",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    NodeType = table.Column<int>(type: "integer", nullable: false),
                    ActionId = table.Column<Guid>(type: "uuid", nullable: true),
                    ActionTemplateId = table.Column<Guid>(type: "uuid", nullable: true),
                    StartTaskEventId = table.Column<Guid>(type: "uuid", nullable: true),
                    EndTaskEventId = table.Column<Guid>(type: "uuid", nullable: true),
                    SecondsCost = table.Column<int>(type: "integer", nullable: true),
                    EventId = table.Column<Guid>(type: "uuid", nullable: true),
                    EventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SourceLogId = table.Column<Guid>(type: "uuid", nullable: false),
                    PropertyStatus = table.Column<int>(type: "integer", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    Next = table.Column<Guid>(type: "uuid", nullable: true),
                    Previous = table.Column<Guid>(type: "uuid", nullable: true),
                    TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderProjectLogNodes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjectLogNodes_TaskRecorderProjectActionsTempl~",
                        column: x => x.ActionTemplateId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjectActionsTemplates",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjectLogNodes_TaskRecorderProjectActions_Acti~",
                        column: x => x.ActionId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjectActions",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjectLogNodes_TaskRecorderProjectLogEvents_Ev~",
                        column: x => x.EventId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjectLogEvents",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjectLogNodes_TaskRecorderProjectLogs_SourceL~",
                        column: x => x.SourceLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjectLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TaskRecorderProjectLogNodes_TaskRecorderProjects_TaskRecord~",
                        column: x => x.TaskRecorderProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderAbsences",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ExternalUid = table.Column<string>(type: "text", nullable: true),
                    Sequence = table.Column<int>(type: "integer", nullable: true),
                    TaskRecorderId = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    AbsenceType = table.Column<int>(type: "integer", nullable: false),
                    Start = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    End = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    IsProductive = table.Column<bool>(type: "boolean", nullable: false),
                    IsRecurring = table.Column<bool>(type: "boolean", nullable: false),
                    RecurrenceRule = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderAbsences", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaskRecorderAbsences_TaskRecorders_TaskRecorderId",
                        column: x => x.TaskRecorderId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderSchedules",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TaskRecorderId = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ValidFrom = table.Column<DateOnly>(type: "date", nullable: false),
                    ValidTo = table.Column<DateOnly>(type: "date", nullable: true),
                    WorkStart = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    WorkEnd = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    BreakStart = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    BreakEnd = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    Weekends = table.Column<int[]>(type: "integer[]", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderSchedules", x => x.Id);
                    table.ForeignKey(
                        name: "FK_TaskRecorderSchedules_TaskRecorders_TaskRecorderId",
                        column: x => x.TaskRecorderId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderTaskRecorderProject",
                schema: "BusinessKit",
                columns: table => new
                {
                    TaskRecorderProjectsId = table.Column<Guid>(type: "uuid", nullable: false),
                    UniversalRecordersId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderTaskRecorderProject", x => new { x.TaskRecorderProjectsId, x.UniversalRecordersId });
                    table.ForeignKey(
                        name: "FK_TaskRecorderTaskRecorderProject_TaskRecorderProjects_TaskRe~",
                        column: x => x.TaskRecorderProjectsId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TaskRecorderTaskRecorderProject_TaskRecorders_UniversalReco~",
                        column: x => x.UniversalRecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecorderTaskRecorderProjectLog",
                schema: "BusinessKit",
                columns: table => new
                {
                    RecordersId = table.Column<int>(type: "integer", nullable: false),
                    TaskRecorderProjectLogId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecorderTaskRecorderProjectLog", x => new { x.RecordersId, x.TaskRecorderProjectLogId });
                    table.ForeignKey(
                        name: "FK_TaskRecorderTaskRecorderProjectLog_TaskRecorderProjectLogs_~",
                        column: x => x.TaskRecorderProjectLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjectLogs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TaskRecorderTaskRecorderProjectLog_TaskRecorders_RecordersId",
                        column: x => x.RecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TaskRecordSeriesTaskRecorder",
                schema: "BusinessKit",
                columns: table => new
                {
                    RecordersId = table.Column<int>(type: "integer", nullable: false),
                    TaskRecordSeriesListId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaskRecordSeriesTaskRecorder", x => new { x.RecordersId, x.TaskRecordSeriesListId });
                    table.ForeignKey(
                        name: "FK_TaskRecordSeriesTaskRecorder_TaskRecordSeriesList_TaskRecor~",
                        column: x => x.TaskRecordSeriesListId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecordSeriesList",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TaskRecordSeriesTaskRecorder_TaskRecorders_RecordersId",
                        column: x => x.RecordersId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "UniversalRecorderProcesses",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Probability = table.Column<int>(type: "integer", nullable: false),
                    TaskRecorderId = table.Column<int>(type: "integer", nullable: true),
                    UniversalLogId = table.Column<Guid>(type: "uuid", nullable: true),
                    SourceLogId = table.Column<int>(type: "integer", nullable: false),
                    TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: true),
                    DurationInSeconds = table.Column<int>(type: "integer", nullable: false),
                    SystemsCount = table.Column<int>(type: "integer", nullable: false),
                    TransitionSystemCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UniversalRecorderProcesses", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UniversalRecorderProcesses_TaskRecorderProjects_TaskRecorde~",
                        column: x => x.TaskRecorderProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_UniversalRecorderProcesses_TaskRecorders_TaskRecorderId",
                        column: x => x.TaskRecorderId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorders",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_UniversalRecorderProcesses_UniversalRecorderLogs_UniversalL~",
                        column: x => x.UniversalLogId,
                        principalSchema: "BusinessKit",
                        principalTable: "UniversalRecorderLogs",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "UniversalRecorderLogActions",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    StartEventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndEventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EventsCount = table.Column<int>(type: "integer", nullable: false),
                    UniversalRecorderProcessId = table.Column<Guid>(type: "uuid", nullable: false),
                    SourceLogId = table.Column<int>(type: "integer", nullable: false),
                    IsNotMatchProjectAction = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UniversalRecorderLogActions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UniversalRecorderLogActions_UniversalRecorderProcesses_Univ~",
                        column: x => x.UniversalRecorderProcessId,
                        principalSchema: "BusinessKit",
                        principalTable: "UniversalRecorderProcesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "PropertyTemplates",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    DisplayName = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: true),
                    Options = table.Column<string>(type: "text", nullable: true),
                    QueryTemplateId = table.Column<int>(type: "integer", nullable: true),
                    Formula = table.Column<string>(type: "text", nullable: true),
                    Comment = table.Column<string>(type: "text", nullable: true),
                    DefaultProperty = table.Column<bool>(type: "boolean", nullable: false),
                    IsPublic = table.Column<bool>(type: "boolean", nullable: false),
                    Visible = table.Column<bool>(type: "boolean", nullable: false),
                    CascadeInChildProcess = table.Column<bool>(type: "boolean", nullable: false),
                    IsMulti = table.Column<bool>(type: "boolean", nullable: false),
                    Order = table.Column<int>(type: "integer", nullable: false, defaultValue: 0),
                    IsInheritance = table.Column<bool>(type: "boolean", nullable: false),
                    Priority = table.Column<int>(type: "integer", nullable: false),
                    IsRequired = table.Column<bool>(type: "boolean", nullable: false),
                    PropertyGroupId = table.Column<int>(type: "integer", nullable: false),
                    TypeId = table.Column<int>(type: "integer", nullable: false),
                    ParentValueTemplateId = table.Column<int>(type: "integer", nullable: true),
                    PropertyTemplateGroupId = table.Column<Guid>(type: "uuid", nullable: false, defaultValue: new Guid("a355e746-04fb-4f86-a8d4-05bc68d42e44")),
                    OrgStructureTemplateId = table.Column<int>(type: "integer", nullable: true),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastModifiedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    LastModifiedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedOn = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedBy = table.Column<Guid>(type: "uuid", nullable: true),
                    CreationId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PropertyTemplates", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PropertyTemplates_OrgStructTemplates_OrgStructureTemplateId",
                        column: x => x.OrgStructureTemplateId,
                        principalSchema: "BusinessKit",
                        principalTable: "OrgStructTemplates",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_PropertyTemplates_PropertyTemplateGroups_PropertyTemplateGr~",
                        column: x => x.PropertyTemplateGroupId,
                        principalSchema: "BusinessKit",
                        principalTable: "PropertyTemplateGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_PropertyTemplates_QueryTemplate_QueryTemplateId",
                        column: x => x.QueryTemplateId,
                        principalSchema: "BusinessKit",
                        principalTable: "QueryTemplate",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_PropertyTemplates_Types_TypeId",
                        column: x => x.TypeId,
                        principalSchema: "BusinessKit",
                        principalTable: "Types",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ValueTemplate",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: true),
                    PropertyTemplateId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ValueTemplate", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ValueTemplate_PropertyTemplates_PropertyTemplateId",
                        column: x => x.PropertyTemplateId,
                        principalSchema: "BusinessKit",
                        principalTable: "PropertyTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.InsertData(
                schema: "BusinessKit",
                table: "AppVersions",
                columns: new[] { "Id", "CurrentVersion" },
                values: new object[] { 1, "0.9.0" });

            migrationBuilder.InsertData(
                schema: "BusinessKit",
                table: "PropertyTemplateGroups",
                columns: new[] { "Id", "IsDefault", "Order", "Title" },
                values: new object[,]
                {
                    { new Guid("361365e6-5f10-4113-93ad-a3ed7910a6d6"), true, 30, "Аналитик процессов" },
                    { new Guid("a355e746-04fb-4f86-a8d4-05bc68d42e44"), true, 10, "Основные" },
                    { new Guid("cd7df77f-b75c-46e9-9f38-a37f9ce4bb1d"), true, 20, "Монитор задач" }
                });

            migrationBuilder.CreateIndex(
                name: "IX_AccessRulePermissions_AccessRuleId",
                schema: "BusinessKit",
                table: "AccessRulePermissions",
                column: "AccessRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_AccessRulePermissions_PermissionKey_AccessRuleId",
                schema: "BusinessKit",
                table: "AccessRulePermissions",
                columns: new[] { "PermissionKey", "AccessRuleId" });

            migrationBuilder.CreateIndex(
                name: "IX_AccessRuleResources_AccessRuleId",
                schema: "BusinessKit",
                table: "AccessRuleResources",
                column: "AccessRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_AccessRuleResources_ResourceId_AccessRuleResourceType",
                schema: "BusinessKit",
                table: "AccessRuleResources",
                columns: new[] { "ResourceId", "AccessRuleResourceType" });

            migrationBuilder.CreateIndex(
                name: "IX_AccessRuleResources_ResourceId_AccessRuleResourceType_Acces~",
                schema: "BusinessKit",
                table: "AccessRuleResources",
                columns: new[] { "ResourceId", "AccessRuleResourceType", "AccessRuleId" });

            migrationBuilder.CreateIndex(
                name: "IX_AccessRules_Name",
                schema: "BusinessKit",
                table: "AccessRules",
                column: "Name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ActivePointers_BranchId",
                schema: "BusinessKit",
                table: "ActivePointers",
                column: "BranchId");

            migrationBuilder.CreateIndex(
                name: "IX_ActivityEvents_TaskRecorderId",
                schema: "BusinessKit",
                table: "ActivityEvents",
                column: "TaskRecorderId");

            migrationBuilder.CreateIndex(
                name: "IX_ActivityEvents_WorkingProgramId",
                schema: "BusinessKit",
                table: "ActivityEvents",
                column: "WorkingProgramId");

            migrationBuilder.CreateIndex(
                name: "IX_AiSessionMessages_SessionId_CreatedOn",
                schema: "BusinessKit",
                table: "AiSessionMessages",
                columns: new[] { "SessionId", "CreatedOn" });

            migrationBuilder.CreateIndex(
                name: "IX_AllocationEntries_MapId",
                schema: "ProcessModeling",
                table: "AllocationEntries",
                column: "MapId");

            migrationBuilder.CreateIndex(
                name: "IX_AllocationEntries_OrgUnitPath_MapId",
                schema: "ProcessModeling",
                table: "AllocationEntries",
                columns: new[] { "OrgUnitPath", "MapId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AllocationSettings_BaseFtePropertyFieldId",
                schema: "ProcessModeling",
                table: "AllocationSettings",
                column: "BaseFtePropertyFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_AnalyticEffectivePropertyValues_ElementId",
                schema: "BusinessKit",
                table: "AnalyticEffectivePropertyValues",
                column: "ElementId");

            migrationBuilder.CreateIndex(
                name: "IX_AnalyticEffectivePropertyValues_MapId_BranchId_ElementId",
                schema: "BusinessKit",
                table: "AnalyticEffectivePropertyValues",
                columns: new[] { "MapId", "BranchId", "ElementId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AnalyticHierarchies_Level",
                schema: "BusinessKit",
                table: "AnalyticHierarchies",
                column: "Level");

            migrationBuilder.CreateIndex(
                name: "IX_AnalyticHierarchies_Path",
                schema: "BusinessKit",
                table: "AnalyticHierarchies",
                column: "Path")
                .Annotation("Npgsql:IndexMethod", "gist");

            migrationBuilder.CreateIndex(
                name: "IX_AnalyticHierarchies_Status",
                schema: "BusinessKit",
                table: "AnalyticHierarchies",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_AnalyticHierarchies_Title",
                schema: "BusinessKit",
                table: "AnalyticHierarchies",
                column: "Title");

            migrationBuilder.CreateIndex(
                name: "IX_ApprovalApproverRuns_ApprovalStageRunId",
                schema: "BusinessKit",
                table: "ApprovalApproverRuns",
                column: "ApprovalStageRunId");

            migrationBuilder.CreateIndex(
                name: "IX_ApprovalProcesses_ApprovalTemplateId",
                schema: "BusinessKit",
                table: "ApprovalProcesses",
                column: "ApprovalTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_ApprovalProcesses_MapId",
                schema: "BusinessKit",
                table: "ApprovalProcesses",
                column: "MapId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ApprovalProcessHistories_ApprovalProcessId",
                schema: "BusinessKit",
                table: "ApprovalProcessHistories",
                column: "ApprovalProcessId");

            migrationBuilder.CreateIndex(
                name: "IX_ApprovalStageRuns_ApprovalProcessId",
                schema: "BusinessKit",
                table: "ApprovalStageRuns",
                column: "ApprovalProcessId");

            migrationBuilder.CreateIndex(
                name: "IX_ApprovalStages_ApprovalTemplateId",
                schema: "BusinessKit",
                table: "ApprovalStages",
                column: "ApprovalTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_ApprovalStages_StageName",
                schema: "BusinessKit",
                table: "ApprovalStages",
                column: "StageName");

            migrationBuilder.CreateIndex(
                name: "IX_ApprovalTemplates_ApprovalName",
                schema: "BusinessKit",
                table: "ApprovalTemplates",
                column: "ApprovalName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ApprovalTemplates_TemplateName",
                schema: "BusinessKit",
                table: "ApprovalTemplates",
                column: "TemplateName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AutomationCandidateHiddenEvents_AutomationCandidateId_UserE~",
                schema: "BusinessKit",
                table: "AutomationCandidateHiddenEvents",
                columns: new[] { "AutomationCandidateId", "UserEventId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AutomationCandidates_SourceKind_SourceRunId_SourceLocalId",
                schema: "BusinessKit",
                table: "AutomationCandidates",
                columns: new[] { "SourceKind", "SourceRunId", "SourceLocalId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_BaseTypes_PropertyTypeId",
                schema: "BusinessKit",
                table: "BaseTypes",
                column: "PropertyTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_Branches_MapId",
                schema: "EventStore",
                table: "Branches",
                column: "MapId");

            migrationBuilder.CreateIndex(
                name: "IX_Branches_ParentBranchId",
                schema: "EventStore",
                table: "Branches",
                column: "ParentBranchId");

            migrationBuilder.CreateIndex(
                name: "IX_CanvasPropertyDisplayItems_PropertyTemplateId",
                schema: "BusinessKit",
                table: "CanvasPropertyDisplayItems",
                column: "PropertyTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_CanvasPropertyDisplayItems_SettingId_PropertyTemplateId",
                schema: "BusinessKit",
                table: "CanvasPropertyDisplayItems",
                columns: new[] { "SettingId", "PropertyTemplateId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_CanvasPropertyDisplaySettings_LevelSettingId",
                schema: "BusinessKit",
                table: "CanvasPropertyDisplaySettings",
                column: "LevelSettingId");

            migrationBuilder.CreateIndex(
                name: "IX_CanvasPropertyDisplaySettings_NotationId_LevelSettingId",
                schema: "BusinessKit",
                table: "CanvasPropertyDisplaySettings",
                columns: new[] { "NotationId", "LevelSettingId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ChatAiMessages_ChatAiDialogId",
                schema: "BusinessKit",
                table: "ChatAiMessages",
                column: "ChatAiDialogId");

            migrationBuilder.CreateIndex(
                name: "IX_DataCollectionRuleTaskRecorder_TaskRecordersId",
                schema: "BusinessKit",
                table: "DataCollectionRuleTaskRecorder",
                column: "TaskRecordersId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetField_DataSetId_Name",
                schema: "BusinessKit",
                table: "DataSetFields",
                columns: new[] { "DataSetId", "Name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DataSetObjectSourceNotationElement_SourceId_NotationId",
                schema: "BusinessKit",
                table: "DataSetObjectSourceNotationElements",
                columns: new[] { "DataSetObjectSourceId", "NotationId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DataSetObjectSourceNotationElements_NotationElementId",
                schema: "BusinessKit",
                table: "DataSetObjectSourceNotationElements",
                column: "NotationElementId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetObjectSourceNotationElements_NotationId",
                schema: "BusinessKit",
                table: "DataSetObjectSourceNotationElements",
                column: "NotationId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetObjectSourcePropertyMapping_SourceId_PropertyTemplateId",
                schema: "BusinessKit",
                table: "DataSetObjectSourcePropertyMappings",
                columns: new[] { "DataSetObjectSourceId", "PropertyTemplateId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DataSetObjectSourcePropertyMappings_DataSetFieldId",
                schema: "BusinessKit",
                table: "DataSetObjectSourcePropertyMappings",
                column: "DataSetFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetObjectSourcePropertyMappings_PropertyTemplateId",
                schema: "BusinessKit",
                table: "DataSetObjectSourcePropertyMappings",
                column: "PropertyTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetObjectSource_DataSetId",
                schema: "BusinessKit",
                table: "DataSetObjectSources",
                column: "DataSetId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DataSetPropertyTemplates_AdditionalFieldId",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates",
                column: "AdditionalFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetPropertyTemplates_DataSetId",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates",
                column: "DataSetId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetPropertyTemplates_PropertyTemplateId",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates",
                column: "PropertyTemplateId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationshipChildFields_ChildRelationshipsId",
                schema: "BusinessKit",
                table: "DataSetRelationshipChildFields",
                column: "ChildRelationshipsId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationshipParentFields_ParentRelationshipsId",
                schema: "BusinessKit",
                table: "DataSetRelationshipParentFields",
                column: "ParentRelationshipsId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationships_ChildDataSetId",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                column: "ChildDataSetId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationships_ParentDataSetId",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                column: "ParentDataSetId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetRelationships_RelationDatasetId",
                schema: "BusinessKit",
                table: "DataSetRelationships",
                column: "RelationDatasetId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSets_OrgStructureId",
                schema: "BusinessKit",
                table: "DataSets",
                column: "OrgStructureId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSets_PropertyTypeId",
                schema: "BusinessKit",
                table: "DataSets",
                column: "PropertyTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetTagRelationships_DataSetTagId",
                schema: "BusinessKit",
                table: "DataSetTagRelationships",
                column: "DataSetTagId");

            migrationBuilder.CreateIndex(
                name: "IX_DataSetTags_Name",
                schema: "BusinessKit",
                table: "DataSetTags",
                column: "Name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DynamicCells_DynamicFieldId",
                schema: "BusinessKit",
                table: "DynamicCells",
                column: "DynamicFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_DynamicCells_SourceCellId",
                schema: "BusinessKit",
                table: "DynamicCells",
                column: "SourceCellId");

            migrationBuilder.CreateIndex(
                name: "IX_DynamicFieldModelRelationship_BindedRelationsLeftFieldId_Bi~",
                schema: "BusinessKit",
                table: "DynamicFieldModelRelationship",
                columns: new[] { "BindedRelationsLeftFieldId", "BindedRelationsRightFieldId" });

            migrationBuilder.CreateIndex(
                name: "IX_DynamicFieldQueryTemplate_QueryTemplatesId",
                schema: "BusinessKit",
                table: "DynamicFieldQueryTemplate",
                column: "QueryTemplatesId");

            migrationBuilder.CreateIndex(
                name: "IX_DynamicFields_BaseTypeId",
                schema: "BusinessKit",
                table: "DynamicFields",
                column: "BaseTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_DynamicFields_DynamicTableId",
                schema: "BusinessKit",
                table: "DynamicFields",
                column: "DynamicTableId");

            migrationBuilder.CreateIndex(
                name: "IX_DynamicTables_PropertyTypeId",
                schema: "BusinessKit",
                table: "DynamicTables",
                column: "PropertyTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_DynamicTables_TableNodeId",
                schema: "BusinessKit",
                table: "DynamicTables",
                column: "TableNodeId");

            migrationBuilder.CreateIndex(
                name: "IX_DynamicTableTagRelationships_DynamicTableTagId",
                schema: "BusinessKit",
                table: "DynamicTableTagRelationships",
                column: "DynamicTableTagId");

            migrationBuilder.CreateIndex(
                name: "IX_DynamicTableTags_Name",
                schema: "BusinessKit",
                table: "DynamicTableTags",
                column: "Name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityAccessRequests_DataSetId_Role_RequestedBy",
                schema: "BusinessKit",
                table: "EntityAccessRequests",
                columns: new[] { "DataSetId", "Role", "RequestedBy" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityAccessRequests_MapId_Role_RequestedBy",
                schema: "BusinessKit",
                table: "EntityAccessRequests",
                columns: new[] { "MapId", "Role", "RequestedBy" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityAccessRequests_PropertyTemplateId_Role_RequestedBy",
                schema: "BusinessKit",
                table: "EntityAccessRequests",
                columns: new[] { "PropertyTemplateId", "Role", "RequestedBy" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityAccessRequests_TaskRecorderProjectId_Role_RequestedBy",
                schema: "BusinessKit",
                table: "EntityAccessRequests",
                columns: new[] { "TaskRecorderProjectId", "Role", "RequestedBy" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityAccessRequests_TaskRecordSeriesId_Role_RequestedBy",
                schema: "BusinessKit",
                table: "EntityAccessRequests",
                columns: new[] { "TaskRecordSeriesId", "Role", "RequestedBy" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_BusinessProcessId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares",
                columns: new[] { "BusinessProcessId", "Role", "SharedTo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_DataSetId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares",
                columns: new[] { "DataSetId", "Role", "SharedTo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_MapId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares",
                columns: new[] { "MapId", "Role", "SharedTo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_PropertyTemplateId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares",
                columns: new[] { "PropertyTemplateId", "Role", "SharedTo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_TaskRecorderProjectId",
                schema: "BusinessKit",
                table: "EntityShares",
                column: "TaskRecorderProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_TaskRecordSeriesId",
                schema: "BusinessKit",
                table: "EntityShares",
                column: "TaskRecordSeriesId");

            migrationBuilder.CreateIndex(
                name: "IX_FteProcessesEstimate_ProjectId",
                schema: "BusinessKit",
                table: "FteProcessesEstimate",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_FTEProcessSystem_FteProcessId",
                schema: "BusinessKit",
                table: "FTEProcessSystem",
                column: "FteProcessId");

            migrationBuilder.CreateIndex(
                name: "IX_LdapUserConnectorSettings_ConnectorId",
                schema: "BusinessKit",
                table: "LdapUserConnectorSettings",
                column: "ConnectorId");

            migrationBuilder.CreateIndex(
                name: "IX_LevelSettingNotation_NotationsId",
                schema: "BusinessKit",
                table: "LevelSettingNotation",
                column: "NotationsId");

            migrationBuilder.CreateIndex(
                name: "IX_LevelSettingNotationElement_NotationElementsId",
                schema: "BusinessKit",
                table: "LevelSettingNotationElement",
                column: "NotationElementsId");

            migrationBuilder.CreateIndex(
                name: "IX_MapComments_AuthorUserId",
                schema: "ProcessModeling",
                table: "MapComments",
                column: "AuthorUserId");

            migrationBuilder.CreateIndex(
                name: "IX_MapComments_CreatedOnBranchId",
                schema: "ProcessModeling",
                table: "MapComments",
                column: "CreatedOnBranchId");

            migrationBuilder.CreateIndex(
                name: "IX_MapComments_MapId",
                schema: "ProcessModeling",
                table: "MapComments",
                column: "MapId");

            migrationBuilder.CreateIndex(
                name: "IX_MapComments_MapId_Section",
                schema: "ProcessModeling",
                table: "MapComments",
                columns: new[] { "MapId", "Section" });

            migrationBuilder.CreateIndex(
                name: "IX_MapComments_ParentCommentId",
                schema: "ProcessModeling",
                table: "MapComments",
                column: "ParentCommentId");

            migrationBuilder.CreateIndex(
                name: "IX_MapLinkEdges_ChildMapId_Active_Unique",
                schema: "BusinessKit",
                table: "MapLinkEdges",
                column: "ChildMapId",
                unique: true,
                filter: "\"IsDeleted\" = false");

            migrationBuilder.CreateIndex(
                name: "IX_MapLinkEdges_ChildMapId_BranchId",
                schema: "BusinessKit",
                table: "MapLinkEdges",
                columns: new[] { "ChildMapId", "BranchId" });

            migrationBuilder.CreateIndex(
                name: "IX_MapLinkEdges_ParentMapId_BranchId",
                schema: "BusinessKit",
                table: "MapLinkEdges",
                columns: new[] { "ParentMapId", "BranchId" });

            migrationBuilder.CreateIndex(
                name: "IX_MapProjections_MapId_LastUpdatedAt",
                schema: "BusinessKit",
                table: "MapProjections",
                columns: new[] { "MapId", "LastUpdatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_MapReferenceEdges_ParentMapId_BranchId",
                schema: "BusinessKit",
                table: "MapReferenceEdges",
                columns: new[] { "ParentMapId", "BranchId" });

            migrationBuilder.CreateIndex(
                name: "IX_MapReferenceEdges_ReferencedMapId_BranchId",
                schema: "BusinessKit",
                table: "MapReferenceEdges",
                columns: new[] { "ReferencedMapId", "BranchId" });

            migrationBuilder.CreateIndex(
                name: "IX_MapTaskRecorderProjects_TaskRecorderProjectId",
                schema: "ProcessModeling",
                table: "MapTaskRecorderProjects",
                column: "TaskRecorderProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_MatadataEvents_RecorderId",
                schema: "BusinessKit",
                table: "MatadataEvents",
                column: "RecorderId");

            migrationBuilder.CreateIndex(
                name: "IX_MatadataEvents_TaskRecorderProjectLogEventId",
                schema: "BusinessKit",
                table: "MatadataEvents",
                column: "TaskRecorderProjectLogEventId");

            migrationBuilder.CreateIndex(
                name: "IX_MatadataEvents_UserTaskRecordId",
                schema: "BusinessKit",
                table: "MatadataEvents",
                column: "UserTaskRecordId");

            migrationBuilder.CreateIndex(
                name: "IX_MatrixAdditionalProperties_MatrixId",
                schema: "BusinessKit",
                table: "MatrixAdditionalProperties",
                column: "MatrixId");

            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationships_LeftFieldId_RightFieldId",
                schema: "BusinessKit",
                table: "ModelRelationships",
                columns: new[] { "LeftFieldId", "RightFieldId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ModelRelationships_RightFieldId",
                schema: "BusinessKit",
                table: "ModelRelationships",
                column: "RightFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_MonitoringAlertMonitoringAlertInfo_MonitoringAlertsId",
                schema: "BusinessKit",
                table: "MonitoringAlertMonitoringAlertInfo",
                column: "MonitoringAlertsId");

            migrationBuilder.CreateIndex(
                name: "IX_MonitorLicenseHistoryRecords_LicenseId",
                schema: "Licensing",
                table: "MonitorLicenseHistoryRecords",
                column: "LicenseId");

            migrationBuilder.CreateIndex(
                name: "IX_MonitorLicenseHistoryRecords_MonitorId",
                schema: "Licensing",
                table: "MonitorLicenseHistoryRecords",
                column: "MonitorId");

            migrationBuilder.CreateIndex(
                name: "IX_MonitorLicenses_TaskRecorderId",
                schema: "Licensing",
                table: "MonitorLicenses",
                column: "TaskRecorderId");

            migrationBuilder.CreateIndex(
                name: "IX_NodeTemplatePropertyTemplate_PropertyTemplatesId",
                schema: "BusinessKit",
                table: "NodeTemplatePropertyTemplate",
                column: "PropertyTemplatesId");

            migrationBuilder.CreateIndex(
                name: "IX_NodeTemplates_LevelId",
                schema: "BusinessKit",
                table: "NodeTemplates",
                column: "LevelId");

            migrationBuilder.CreateIndex(
                name: "IX_NodeTemplates_NodeFormTemplateId",
                schema: "BusinessKit",
                table: "NodeTemplates",
                column: "NodeFormTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_NodeTemplates_NotationElementId",
                schema: "BusinessKit",
                table: "NodeTemplates",
                column: "NotationElementId");

            migrationBuilder.CreateIndex(
                name: "IX_NotationConnectorPropertyTemplate_PropertyTemplatesId",
                schema: "BusinessKit",
                table: "NotationConnectorPropertyTemplate",
                column: "PropertyTemplatesId");

            migrationBuilder.CreateIndex(
                name: "IX_NotationConnectors_NotationId_Title_ConnectionType",
                schema: "BusinessKit",
                table: "NotationConnectors",
                columns: new[] { "NotationId", "Title", "ConnectionType" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_NotationElementPropertyTemplate_PropertyTemplatesId",
                schema: "BusinessKit",
                table: "NotationElementPropertyTemplate",
                column: "PropertyTemplatesId");

            migrationBuilder.CreateIndex(
                name: "IX_NotationElements_NotationId",
                schema: "BusinessKit",
                table: "NotationElements",
                column: "NotationId");

            migrationBuilder.CreateIndex(
                name: "IX_NotationElements_StylesId",
                schema: "BusinessKit",
                table: "NotationElements",
                column: "StylesId");

            migrationBuilder.CreateIndex(
                name: "IX_Notations_Name",
                schema: "BusinessKit",
                table: "Notations",
                column: "Name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_OpenIdUserConnectorSettings_ConnectorId",
                schema: "BusinessKit",
                table: "OpenIdUserConnectorSettings",
                column: "ConnectorId");

            migrationBuilder.CreateIndex(
                name: "IX_PersonalAccessTokens_ExpirationDate",
                schema: "BusinessKit",
                table: "PersonalAccessTokens",
                column: "ExpirationDate");

            migrationBuilder.CreateIndex(
                name: "IX_PersonalAccessTokens_TokenHash",
                schema: "BusinessKit",
                table: "PersonalAccessTokens",
                column: "TokenHash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PersonalAccessTokens_UserId",
                schema: "BusinessKit",
                table: "PersonalAccessTokens",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_ProcessSearchSettings_EventMaskId",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                column: "EventMaskId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductHierarchies_Level",
                schema: "BusinessKit",
                table: "ProductHierarchies",
                column: "Level");

            migrationBuilder.CreateIndex(
                name: "IX_ProductHierarchies_Path",
                schema: "BusinessKit",
                table: "ProductHierarchies",
                column: "Path")
                .Annotation("Npgsql:IndexMethod", "gist");

            migrationBuilder.CreateIndex(
                name: "IX_ProductHierarchies_Status",
                schema: "BusinessKit",
                table: "ProductHierarchies",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_ProductHierarchies_Title",
                schema: "BusinessKit",
                table: "ProductHierarchies",
                column: "Title");

            migrationBuilder.CreateIndex(
                name: "IX_ProductLinkEdges_ChildMapId_Active_Unique",
                schema: "BusinessKit",
                table: "ProductLinkEdges",
                column: "ChildMapId",
                unique: true,
                filter: "\"IsDeleted\" = false");

            migrationBuilder.CreateIndex(
                name: "IX_ProductLinkEdges_ChildMapId_BranchId",
                schema: "BusinessKit",
                table: "ProductLinkEdges",
                columns: new[] { "ChildMapId", "BranchId" });

            migrationBuilder.CreateIndex(
                name: "IX_ProductLinkEdges_ParentMapId_BranchId",
                schema: "BusinessKit",
                table: "ProductLinkEdges",
                columns: new[] { "ParentMapId", "BranchId" });

            migrationBuilder.CreateIndex(
                name: "IX_ProductObjectInstanceSnapshot_MapId_Version",
                schema: "BusinessKit",
                table: "ProductObjectInstanceSnapshots",
                columns: new[] { "MapId", "PublishedVersionNumber" });

            migrationBuilder.CreateIndex(
                name: "IX_ProductObjectInstanceSnapshot_MapId_Version_Node",
                schema: "BusinessKit",
                table: "ProductObjectInstanceSnapshots",
                columns: new[] { "MapId", "PublishedVersionNumber", "NodeId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ProductPropertyValues_ElementId",
                schema: "BusinessKit",
                table: "ProductPropertyValues",
                column: "ElementId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductPropertyValues_MapId_PublishedVersionNumber_ElementId",
                schema: "BusinessKit",
                table: "ProductPropertyValues",
                columns: new[] { "MapId", "PublishedVersionNumber", "ElementId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PropertyCascadeEdges_MapId_BranchId_FromElementId_ToElement~",
                schema: "BusinessKit",
                table: "PropertyCascadeEdges",
                columns: new[] { "MapId", "BranchId", "FromElementId", "ToElementId" });

            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplateGroups_Title",
                schema: "BusinessKit",
                table: "PropertyTemplateGroups",
                column: "Title",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplates_OrgStructureTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "OrgStructureTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplates_ParentValueTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "ParentValueTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplates_PropertyTemplateGroupId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "PropertyTemplateGroupId");

            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplates_QueryTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "QueryTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplates_TypeId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "TypeId");

            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplateSnapshot_MapId_Branch",
                schema: "ProcessModeling",
                table: "PropertyTemplateSnapshots",
                columns: new[] { "MapId", "SourceBranchId" });

            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplateSnapshot_MapId_Version",
                schema: "ProcessModeling",
                table: "PropertyTemplateSnapshots",
                columns: new[] { "MapId", "PublishedVersionNumber" });

            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplateSnapshot_MapId_Version_NotationElement",
                schema: "ProcessModeling",
                table: "PropertyTemplateSnapshots",
                columns: new[] { "MapId", "PublishedVersionNumber", "NotationElementName" });

            migrationBuilder.CreateIndex(
                name: "IX_PropertyTemplateSnapshot_PropertyTemplateId",
                schema: "ProcessModeling",
                table: "PropertyTemplateSnapshots",
                column: "PropertyTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_PublishedVersions_MapId_MainStreamVersion",
                schema: "EventStore",
                table: "PublishedVersions",
                columns: new[] { "MapId", "MainStreamVersion" });

            migrationBuilder.CreateIndex(
                name: "IX_PublishedVersions_MapId_PublishedVersionNumber",
                schema: "EventStore",
                table: "PublishedVersions",
                columns: new[] { "MapId", "PublishedVersionNumber" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PublishedVersions_SourceBranchId",
                schema: "EventStore",
                table: "PublishedVersions",
                column: "SourceBranchId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_QueryTemplate_AdditionalFieldId",
                schema: "BusinessKit",
                table: "QueryTemplate",
                column: "AdditionalFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_QueryTemplate_DynamicTableId",
                schema: "BusinessKit",
                table: "QueryTemplate",
                column: "DynamicTableId");

            migrationBuilder.CreateIndex(
                name: "IX_RecordingRuleProhibitionExceptions_ProhibitionId",
                schema: "BusinessKit",
                table: "RecordingRuleProhibitionExceptions",
                column: "ProhibitionId");

            migrationBuilder.CreateIndex(
                name: "IX_RecordingRuleProhibitions_RecordingRuleId",
                schema: "BusinessKit",
                table: "RecordingRuleProhibitions",
                column: "RecordingRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_RelationDatasetChildFields_RelationDatasetChildFieldsId",
                schema: "BusinessKit",
                table: "RelationDatasetChildFields",
                column: "RelationDatasetChildFieldsId");

            migrationBuilder.CreateIndex(
                name: "IX_RelationDatasetParentFields_RelationDatasetParentFieldsId",
                schema: "BusinessKit",
                table: "RelationDatasetParentFields",
                column: "RelationDatasetParentFieldsId");

            migrationBuilder.CreateIndex(
                name: "IX_RoleClaims_RoleId",
                schema: "Identity",
                table: "RoleClaims",
                column: "RoleId");

            migrationBuilder.CreateIndex(
                name: "RoleNameIndex",
                schema: "Identity",
                table: "Roles",
                column: "NormalizedName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_StorageFiles_AiSessionMessageId",
                schema: "BusinessKit",
                table: "StorageFiles",
                column: "AiSessionMessageId");

            migrationBuilder.CreateIndex(
                name: "IX_StorageFiles_FolderId",
                schema: "BusinessKit",
                table: "StorageFiles",
                column: "FolderId");

            migrationBuilder.CreateIndex(
                name: "IX_StorageFolders_ParentFolderId",
                schema: "BusinessKit",
                table: "StorageFolders",
                column: "ParentFolderId");

            migrationBuilder.CreateIndex(
                name: "IX_StorageFolders_SystemKey",
                schema: "BusinessKit",
                table: "StorageFolders",
                column: "SystemKey");

            migrationBuilder.CreateIndex(
                name: "IX_StructureNode_DynamicCellId",
                schema: "BusinessKit",
                table: "StructureNode",
                column: "DynamicCellId");

            migrationBuilder.CreateIndex(
                name: "IX_StructureNode_ParentId",
                schema: "BusinessKit",
                table: "StructureNode",
                column: "ParentId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskMiningHypothesis_TaskRecorderProjectId",
                schema: "BusinessKit",
                table: "TaskMiningHypothesis",
                column: "TaskRecorderProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderAbsences_TaskRecorderId",
                schema: "BusinessKit",
                table: "TaskRecorderAbsences",
                column: "TaskRecorderId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderEventXPathEntry_TaskRecorderEventTargetNodeId",
                schema: "BusinessKit",
                table: "TaskRecorderEventXPathEntry",
                column: "TaskRecorderEventTargetNodeId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectActions_ProjectId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectActions",
                column: "ProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectActionsTemplates_ActionId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectActionsTemplates",
                column: "ActionId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectLogEvents_SourceLogId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogEvents",
                column: "SourceLogId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectLogEvents_TargetNodeId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogEvents",
                column: "TargetNodeId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectLogEvents_TaskRecorderProjectId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogEvents",
                column: "TaskRecorderProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectLogNodes_ActionId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogNodes",
                column: "ActionId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectLogNodes_ActionTemplateId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogNodes",
                column: "ActionTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectLogNodes_EventId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogNodes",
                column: "EventId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectLogNodes_SourceLogId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogNodes",
                column: "SourceLogId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectLogNodes_TaskRecorderProjectId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogNodes",
                column: "TaskRecorderProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectLogs_SettingsId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs",
                column: "SettingsId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectLogs_SourceRecordId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs",
                column: "SourceRecordId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectLogs_TaskRecordProjectId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs",
                column: "TaskRecordProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjects_ActionCatalogId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                column: "ActionCatalogId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjects_SearchSettingsId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                column: "SearchSettingsId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorders_DataModelId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                column: "DataModelId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorders_LinkedToMonitorId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                column: "LinkedToMonitorId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorders_UniversalRecorderLogId",
                schema: "BusinessKit",
                table: "TaskRecorders",
                column: "UniversalRecorderLogId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderSchedules_TaskRecorderId",
                schema: "BusinessKit",
                table: "TaskRecorderSchedules",
                column: "TaskRecorderId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderTaskRecorderProject_UniversalRecordersId",
                schema: "BusinessKit",
                table: "TaskRecorderTaskRecorderProject",
                column: "UniversalRecordersId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderTaskRecorderProjectLog_TaskRecorderProjectLogId",
                schema: "BusinessKit",
                table: "TaskRecorderTaskRecorderProjectLog",
                column: "TaskRecorderProjectLogId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecordProjectTaskTemplateEvent_TaskRecorderProjectActio~",
                schema: "BusinessKit",
                table: "TaskRecordProjectTaskTemplateEvent",
                column: "TaskRecorderProjectActionTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecordSeriesList_AutomationCandidateId",
                schema: "BusinessKit",
                table: "TaskRecordSeriesList",
                column: "AutomationCandidateId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecordSeriesTaskRecorder_TaskRecordSeriesListId",
                schema: "BusinessKit",
                table: "TaskRecordSeriesTaskRecorder",
                column: "TaskRecordSeriesListId");

            migrationBuilder.CreateIndex(
                name: "IX_TaskRecordSeriesTaskRecorderProject_TaskRecorderProjectsId",
                schema: "BusinessKit",
                table: "TaskRecordSeriesTaskRecorderProject",
                column: "TaskRecorderProjectsId");

            migrationBuilder.CreateIndex(
                name: "IX_UniversalRecorderLogActions_UniversalRecorderProcessId",
                schema: "BusinessKit",
                table: "UniversalRecorderLogActions",
                column: "UniversalRecorderProcessId");

            migrationBuilder.CreateIndex(
                name: "IX_UniversalRecorderLogs_TaskRecorderProjectId",
                schema: "BusinessKit",
                table: "UniversalRecorderLogs",
                column: "TaskRecorderProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_UniversalRecorderProcesses_TaskRecorderId",
                schema: "BusinessKit",
                table: "UniversalRecorderProcesses",
                column: "TaskRecorderId");

            migrationBuilder.CreateIndex(
                name: "IX_UniversalRecorderProcesses_TaskRecorderProjectId",
                schema: "BusinessKit",
                table: "UniversalRecorderProcesses",
                column: "TaskRecorderProjectId");

            migrationBuilder.CreateIndex(
                name: "IX_UniversalRecorderProcesses_UniversalLogId",
                schema: "BusinessKit",
                table: "UniversalRecorderProcesses",
                column: "UniversalLogId");

            migrationBuilder.CreateIndex(
                name: "IX_UserClaims_UserId",
                schema: "Identity",
                table: "UserClaims",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_UserConnectorLoadSchedulers_UserConnectorId",
                schema: "BusinessKit",
                table: "UserConnectorLoadSchedulers",
                column: "UserConnectorId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UserConnectorReferences_ConnectorId",
                schema: "BusinessKit",
                table: "UserConnectorReferences",
                column: "ConnectorId");

            migrationBuilder.CreateIndex(
                name: "IX_UserConnectorReferences_UserId",
                schema: "BusinessKit",
                table: "UserConnectorReferences",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_UserEventMaskSetting_ProcessSearchSettingsId",
                schema: "BusinessKit",
                table: "UserEventMaskSetting",
                column: "ProcessSearchSettingsId");

            migrationBuilder.CreateIndex(
                name: "IX_UserEvents_MetadataId",
                schema: "BusinessKit",
                table: "UserEvents",
                column: "MetadataId");

            migrationBuilder.CreateIndex(
                name: "IX_UserEvents_UserTaskRecordId",
                schema: "BusinessKit",
                table: "UserEvents",
                column: "UserTaskRecordId");

            migrationBuilder.CreateIndex(
                name: "IX_UserFavoriteMaps_MapId",
                schema: "ProcessModeling",
                table: "UserFavoriteMaps",
                column: "MapId");

            migrationBuilder.CreateIndex(
                name: "IX_UserLicenseActivationHistoryRecords_UserLicenseId",
                schema: "Licensing",
                table: "UserLicenseActivationHistoryRecords",
                column: "UserLicenseId");

            migrationBuilder.CreateIndex(
                name: "IX_UserLicenseRelationships_UserLicenseId",
                schema: "Licensing",
                table: "UserLicenseRelationships",
                column: "UserLicenseId");

            migrationBuilder.CreateIndex(
                name: "IX_UserLogins_UserId",
                schema: "Identity",
                table: "UserLogins",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_UserRoles_RoleId",
                schema: "Identity",
                table: "UserRoles",
                column: "RoleId");

            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                schema: "Identity",
                table: "Users",
                column: "NormalizedEmail");

            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                schema: "Identity",
                table: "Users",
                column: "NormalizedUserName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UserSessions_IpAddress",
                schema: "BusinessKit",
                table: "UserSessions",
                column: "IpAddress");

            migrationBuilder.CreateIndex(
                name: "IX_UserSessions_StartedAt_CompletedAt",
                schema: "BusinessKit",
                table: "UserSessions",
                columns: new[] { "StartedAt", "CompletedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_UserSessions_UserTokenId",
                schema: "BusinessKit",
                table: "UserSessions",
                column: "UserTokenId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UserTaskRecords_TaskRecordSeriesId",
                schema: "BusinessKit",
                table: "UserTaskRecords",
                column: "TaskRecordSeriesId");

            migrationBuilder.CreateIndex(
                name: "IX_ValueTemplate_PropertyTemplateId",
                schema: "BusinessKit",
                table: "ValueTemplate",
                column: "PropertyTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkingPrograms_GroupId",
                schema: "BusinessKit",
                table: "WorkingPrograms",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_WorkingProgramWorkingProgramDepartment_ProgramsId",
                schema: "BusinessKit",
                table: "WorkingProgramWorkingProgramDepartment",
                column: "ProgramsId");

            migrationBuilder.AddForeignKey(
                name: "FK_ActivityEvents_TaskRecorders_TaskRecorderId",
                schema: "BusinessKit",
                table: "ActivityEvents",
                column: "TaskRecorderId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorders",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_CanvasPropertyDisplayItems_PropertyTemplates_PropertyTempla~",
                schema: "BusinessKit",
                table: "CanvasPropertyDisplayItems",
                column: "PropertyTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_DataCollectionRuleTaskRecorder_TaskRecorders_TaskRecordersId",
                schema: "BusinessKit",
                table: "DataCollectionRuleTaskRecorder",
                column: "TaskRecordersId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorders",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetObjectSourcePropertyMappings_PropertyTemplates_Prope~",
                schema: "BusinessKit",
                table: "DataSetObjectSourcePropertyMappings",
                column: "PropertyTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_DataSetPropertyTemplates_PropertyTemplates_PropertyTemplate~",
                schema: "BusinessKit",
                table: "DataSetPropertyTemplates",
                column: "PropertyTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_EntityAccessRequests_PropertyTemplates_PropertyTemplateId",
                schema: "BusinessKit",
                table: "EntityAccessRequests",
                column: "PropertyTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_EntityAccessRequests_TaskRecorderProjects_TaskRecorderProje~",
                schema: "BusinessKit",
                table: "EntityAccessRequests",
                column: "TaskRecorderProjectId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorderProjects",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_EntityShares_PropertyTemplates_PropertyTemplateId",
                schema: "BusinessKit",
                table: "EntityShares",
                column: "PropertyTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_EntityShares_TaskRecorderProjects_TaskRecorderProjectId",
                schema: "BusinessKit",
                table: "EntityShares",
                column: "TaskRecorderProjectId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorderProjects",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_FteProcessesEstimate_TaskRecorderProjects_ProjectId",
                schema: "BusinessKit",
                table: "FteProcessesEstimate",
                column: "ProjectId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorderProjects",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_MapTaskRecorderProjects_TaskRecorderProjects_TaskRecorderPr~",
                schema: "ProcessModeling",
                table: "MapTaskRecorderProjects",
                column: "TaskRecorderProjectId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorderProjects",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_MatadataEvents_TaskRecorderProjectLogEvents_TaskRecorderPro~",
                schema: "BusinessKit",
                table: "MatadataEvents",
                column: "TaskRecorderProjectLogEventId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorderProjectLogEvents",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_MatadataEvents_TaskRecorders_RecorderId",
                schema: "BusinessKit",
                table: "MatadataEvents",
                column: "RecorderId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorders",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_MonitorLicenseHistoryRecords_MonitorLicenses_LicenseId",
                schema: "Licensing",
                table: "MonitorLicenseHistoryRecords",
                column: "LicenseId",
                principalSchema: "Licensing",
                principalTable: "MonitorLicenses",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_MonitorLicenseHistoryRecords_TaskRecorders_MonitorId",
                schema: "Licensing",
                table: "MonitorLicenseHistoryRecords",
                column: "MonitorId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorders",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_MonitorLicenses_TaskRecorders_TaskRecorderId",
                schema: "Licensing",
                table: "MonitorLicenses",
                column: "TaskRecorderId",
                principalSchema: "BusinessKit",
                principalTable: "TaskRecorders",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_NodeTemplatePropertyTemplate_PropertyTemplates_PropertyTemp~",
                schema: "BusinessKit",
                table: "NodeTemplatePropertyTemplate",
                column: "PropertyTemplatesId",
                principalSchema: "BusinessKit",
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_NotationConnectorPropertyTemplate_PropertyTemplates_Propert~",
                schema: "BusinessKit",
                table: "NotationConnectorPropertyTemplate",
                column: "PropertyTemplatesId",
                principalSchema: "BusinessKit",
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_NotationElementPropertyTemplate_PropertyTemplates_PropertyT~",
                schema: "BusinessKit",
                table: "NotationElementPropertyTemplate",
                column: "PropertyTemplatesId",
                principalSchema: "BusinessKit",
                principalTable: "PropertyTemplates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ProcessSearchSettings_UserEventMaskSetting_EventMaskId",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                column: "EventMaskId",
                principalSchema: "BusinessKit",
                principalTable: "UserEventMaskSetting",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_PropertyTemplates_ValueTemplate_ParentValueTemplateId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                column: "ParentValueTemplateId",
                principalSchema: "BusinessKit",
                principalTable: "ValueTemplate",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // The rows that the first commit's migrations write, as their own statements (see the README).
            // from 20231109085543_AddAccessSettings
            migrationBuilder.InsertData("Settings",
                ["Id", "Key", "Value"],
                [Guid.NewGuid(), 14, 
                    """{"title":"Настройки правил безопасности","settings":{"Enabled":{"type":"bool","value":"false","title":"Включить правила безопасности"}}}"""]);

            // from 20231124072738_AddProcessMapEventLogSettings
            migrationBuilder.InsertData("Settings",
                new[] { "Id", "Key", "Value" },
                new object[] { Guid.NewGuid(), 15,
                    "{\"title\":\"Настройки журналов событий карты процессов\",\"settings\":{\"MapAuditLogsLifetime\":{\"type\":\"number\",\"value\":\"30\", \"min\":\"1\",\"title\":\"Срок хранения событий карты процессов, дни\"}}}"
                });

            // from 20231208093602_AddTokenLifetimeSetting
            migrationBuilder.InsertData(table: "Settings"
                                      , columns: ["Id", "Key", "Value"]
                                      , values: [Guid.NewGuid(), 11, "{\"title\":\"Токен\",\"settings\":{\"InactivityTime\":{\"type\":\"number\",\"value\":\"15\",\"min\":\"2\",\"title\":\"Время неактивности, мин\"},\"TokenLifeTime\":{\"type\":\"number\",\"value\":\"30\",\"min\":\"1\",\"title\":\"Время жизни токена, мин\"}}}"]);

            // from 20240212094659_AddDynamicTableTagModel
            migrationBuilder.Sql(@"SELECT ""Id"" INTO ""#TempTable"" FROM ""BusinessKit"".""DynamicTables"" WHERE ""IsRequired"" = true", false);
            migrationBuilder.Sql(@"
        WITH NewDynamicTableTag AS (
            INSERT INTO ""BusinessKit"".""DynamicTableTags"" (""Name"", ""IsRequired"")
            VALUES ('Системные', true)
            RETURNING ""Id""
        )
        INSERT INTO ""BusinessKit"".""DynamicTableTagRelationships"" (""DynamicTableId"", ""DynamicTableTagId"")
        SELECT t.""Id"", n.""Id"" FROM ""#TempTable"" t, NewDynamicTableTag n;
    ", false);
            migrationBuilder.Sql(@"DROP TABLE ""#TempTable"";", false);

            // from 20240325080814_UpdateMailSettings (SettingsKey.MailSetting mended to SettingsKey.mail, key 13)
            {
                var settings = new
                {
                    title = "Настройки почты (SMTP)",
                    settings = new
                    {
                        Enabled = new { type = "bool", value = "false", title = "Включено", description = "" },
                        server = new { type = "string", value = "smtp.example.com", title = "Адрес SMTP почтового сервера", description = "" },
                        port = new { type = "number", min = "0", value = "25", title = "Порт SMTP почтового сервера", description = "" },
                        login = new { type = "string", value = "", title = "Логин отправителя", description = "" },
                        password = new { type = "password", value = "", title = "Пароль отправителя", description = "" },
                        from = new { type = "email", value = "", title = "Адрес отправителя", description = "" },
                        fromName = new { type = "string", value = "", title = "Имя отправителя", description = "" },
                        useSsl = new { type = "bool", value = "false", title = "Использовать SSL", description = "" },
                        useTls = new { type = "bool", value = "false", title = "Использовать TLS", description = "" },
                    }
                };
                var value = JsonSerializer.Serialize(settings);
                var sqlScript = $@"    INSERT INTO ""BusinessKit"".""Settings"" (""Id"", ""Value"", ""Key"")
    VALUES ('{Guid.NewGuid()}', '{value}', {(int)SettingsKey.mail} )";
                migrationBuilder.Sql(sqlScript);
            }

            // from 20250213135925_AddEnabledRefreshTokenSetting
            migrationBuilder.Sql($@"update ""BusinessKit"".""Settings"" set ""Value"" = jsonb_insert(""Value""::jsonb, '{{settings,EnabledRefreshToken}}', '{{""title"": ""Включить автоматическое обновление токена"", ""value"": ""false"", ""type"": ""bool""}}'::jsonb, false) WHERE ""Key"" = (SELECT ""Key"" FROM ""BusinessKit"".""Settings"" WHERE ""Key"" = 11); ");

            // from 20250311084857_AddStorageFile (JsonSerializerOptions: the class's static field, from AddStorageFile.JsonOptions.cs)
            {
                var JsonSerializerOptions = new System.Text.Json.JsonSerializerOptions() {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                    PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
                };
                var settings = new WelveLia.SerializationTypes.Settings
                {
                    Title = "Хранилище файлов",
                    Setting = new Dictionary<string, WelveLia.SerializationTypes.Setting>
                    {
                        {
                            "Capacity",
                            new WelveLia.SerializationTypes.Setting()
                            {
                                Type = "number",
                                Title = "Размер хранилища, MiB",
                                Value = ((long)5 * 1000).ToString()
                            }
                        },
                    }
                };
                var json = System.Text.Json.JsonSerializer.Serialize(settings, JsonSerializerOptions);
                migrationBuilder.Sql($"""

                                      DO $$
                                      BEGIN
                                          IF NOT EXISTS (SELECT 1 FROM "{WelveLia.Infrastructure.Persistence.Configuration.SchemaNames
                                          .BusinessKit}"."Settings" WHERE "Key" = '18') THEN
                                              INSERT INTO "{WelveLia.Infrastructure.Persistence.Configuration.SchemaNames.BusinessKit}"."Settings" ("Id", "Key", "Value")
                                              VALUES (
                                                  gen_random_uuid(),
                                                  '18',
                                                  '{json.Replace("'", "''")}'
                                              );
                                          END IF;
                                      END $$;
                                      """);
            }

            // from 20250428104937_UpdateAccessSettings (SettingKey, NewValueJson: the class's constants, from UpdateAccessSettings.cs)
            {
                const int SettingKey = 14;
                const string NewValueJson = "{\"title\":\"Настройки правил доступа\",\"settings\":{\"Enabled\":{\"type\":\"bool\",\"value\":\"false\",\"title\":\"Включить правила доступа\"}}}";
                migrationBuilder.Sql(
                    $"UPDATE \"BusinessKit\".\"Settings\"\r\n" +
                    $"SET \"Value\" = '{NewValueJson}'\r\n" +
                    $"WHERE \"Key\" = {SettingKey};");
            }

            // from 20250721102132_AddUxAnalysisSetting
            migrationBuilder.InsertData("Settings", ["Id", "Key", "Value"], [Guid.NewGuid(), 19,
                """
                {"title":"UX-анализ","settings":{"Enabled":{"type":"bool","value":"true","title":"Собирать данные об использовании функционала"}}}
                """
            ]);

            // from 20250805053253_ProcessRegistrySettingsAdded
            migrationBuilder.InsertData(
               table: "Settings",
               columns: ["Id", "Key", "Value"],
               values: [Guid.NewGuid(), 20, "{\"title\":\"Реестр бизнес-процессов\",\"settings\":{\"Enabled\":{\"type\":\"bool\",\"value\":\"false\",\"title\":\"Включено\"},\"BpTableColumns\":{\"type\":\"select\",\"title\":\"Принудительное отображение столбцов\",\"isMulti\":\"true\",\"isRemoteSource\":\"true\",\"options\":[]}}}"],
               schema: "BusinessKit");

            // from 20250821105619_AddSmtpAnonymousAuthentication
            {
                var smtpSetting = new
                {
                    title = "Настройки почты (SMTP)",
                    settings = new
                    {
                        Enabled = new { type = "bool", value = "false", title = "Включено", description = "" },
                        server = new { type = "string", value = "smtp.example.com", title = "Адрес SMTP почтового сервера", description = "" },
                        port = new { type = "number", min = "0", value = "25", title = "Порт SMTP почтового сервера", description = "" },
                        login = new { type = "string", value = "", title = "Логин отправителя", description = "" },
                        password = new { type = "password", value = "", title = "Пароль отправителя", description = "" },
                        @from = new { type = "email", value = "", title = "Адрес отправителя", description = "" },
                        fromName = new { type = "string", value = "", title = "Имя отправителя", description = "" },
                        useSsl = new { type = "bool", value = "false", title = "Использовать SSL", description = "" },
                        useTls = new { type = "bool", value = "false", title = "Использовать TLS", description = "" },
                        useAnonymousAuth = new { type = "bool", value = "false", title = "Использовать анонимную аутентификацию", description = "" },
                    }
                };
                string value = JsonSerializer.Serialize(smtpSetting);
                migrationBuilder.UpdateData(
                    table: "Settings",
                    keyColumn: "Key",
                    keyValue: 13,
                    column: "Value",
                    value: value,
                    schema: "BusinessKit");
            }

            // from 20250827081852_AddAuditArchivingSetting
            {
                var initialGroups = new
                {
                    title = "Архивация журналов событий",
                    settings = new
                    {
                        EventsLog = new
                        {
                            type = "group",
                            title = "События",
                            settings = new
                            {
                                Enabled = new { type = "bool", value = "false", title = "Включено", description = "" },
                                storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" },
                            },
                        },
                        SecurityLog = new
                        {
                            type = "group",
                            title = "События Информационной Безопасности",
                            settings = new
                            {
                                Enabled = new { type = "bool", value = "false", title = "Включено", description = "" },
                                storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" },
                            },
                        },
                        SessionsLog = new
                        {
                            type = "group",
                            title = "События посещений",
                            settings = new
                            {
                                Enabled = new { type = "bool", value = "false", title = "Включено", description = "" },
                                storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" },
                            },
                        },
                        ApiCallsLog = new
                        {
                            type = "group",
                            title = "Запросы к API",
                            settings = new
                            {
                                Enabled = new { type = "bool", value = "false", title = "Включено", description = "" },
                                storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" },
                            },
                        },
                    },
                };
                var initialGroupsJson = JsonSerializer.Serialize(initialGroups);
                migrationBuilder.InsertData(
                    table: "Settings",
                    columns: new[] { "Id",              "Key", "Value" },
                    values: new object[] { Guid.NewGuid(), 21, initialGroupsJson },
                    schema: "BusinessKit"
                );
            }

            // from 20250903112452_FixDataCollectionRules (SapEnable, WebActivities, ScreenshotAreaFrame added as true: the old columns' default)
            {
                Guid keyboardDefaultId = Guid.NewGuid();
                Guid mouseDefaultId = Guid.NewGuid();
                Guid minimalDefaultId = Guid.NewGuid();
                migrationBuilder.InsertData(table: "DataCollectionRules", columns: new[] { "Id", "Name", "Mode", "MouseWheelAction", "Screenshot", "ProcessName", "ExecutablePath", "VersionApp", "ActiveWindow", "CpuUsage", "MemoryUsage", "CurrenUrl", "InputKeyboard", "HashInputKeyboard", "DefaultRule", "SapEnable", "WebActivities", "ScreenshotAreaFrame" },
                    values: new object[,]{
                        { keyboardDefaultId, "Default", 0, true, true, false, false, false, false, false, false, false, true, true, true, true, true, true }, // Keyboard
                        { mouseDefaultId, "Default", 1, true, false, true, false, false, true, false, false, true, true, true, true, true, true, true },  // Mouse
                        { minimalDefaultId, "Default", 2, false, false, true, false, false, true, false, false, true, false, false, true, true, true, true } // Minimal
                    });
            }

            // from 20260528070649_ConsolidateFeatureBranchSchema
            migrationBuilder.Sql(@"
                INSERT INTO ""BusinessKit"".""WorkingPrograms""
                    (""ProcessName"", ""Name"", ""Description"", ""IsUrl"", ""ProgramSearchOption"", ""CreationDate"")
                SELECT source.""ProcessName"", source.""Name"", source.""Description"", source.""IsUrl"",
                       source.""ProgramSearchOption"", now() AT TIME ZONE 'UTC'
                FROM (VALUES
                    ('chrome',          'Браузер', 'Google Chrome',   true, 0),
                    ('msedge',          'Браузер', 'Microsoft Edge',  true, 0),
                    ('firefox',         'Браузер', 'Mozilla Firefox', true, 0),
                    ('yandex_browser',  'Браузер', 'Яндекс Браузер',  true, 0)
                ) AS source(""ProcessName"", ""Name"", ""Description"", ""IsUrl"", ""ProgramSearchOption"")
                WHERE NOT EXISTS (
                    SELECT 1 FROM ""BusinessKit"".""WorkingPrograms"" existing
                    WHERE existing.""ProcessName"" = source.""ProcessName""
                );
            ");

            // from 20260716064348_RemoveEventLogFromAuditArchivingSettings
            {
                var auditJson = new
                {
                    title = "Архивация журналов событий",
                    settings = new
                    {
                        SecurityLog = new { type = "group", title = "События Информационной Безопасности", settings = new { Enabled = new { type = "bool", value = "false", title = "Включено", description = "" }, storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" } } },
                        SessionsLog = new { type = "group", title = "События посещений", settings = new { Enabled = new { type = "bool", value = "false", title = "Включено", description = "" }, storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" } } },
                        ApiCallsLog = new { type = "group", title = "Запросы к API", settings = new { Enabled = new { type = "bool", value = "false", title = "Включено", description = "" }, storagePeriod = new { type = "number", value = "90", min = "90", title = "Срок хранения (дней)" } } }
                    }
                };
                var newValue = JsonSerializer.Serialize(auditJson);
                migrationBuilder.UpdateData(
                    table: "Settings",
                    keyColumn: "Key",
                    keyValue: 21,
                    column: "Value",
                    value: newValue,
                    schema: "BusinessKit");
            }

            // Settings rows that no statement of the first commit writes and the code reads: the names their readers read, features off.
            // passwordpolicy: read by UsersService.ValidatePassword (AuthService.Login, UserRegistrationService.ResetPasswordAsync, PasswordDtoValidator), UsersService.IsPasswordExpired (AuthService.Login), AuxiliaryApiController.GetPasswordPolicy
            migrationBuilder.InsertData(
               table: "Settings",
               columns: ["Id", "Key", "Value"],
               values: [Guid.NewGuid(), 2, """{"title":"Политика паролей","settings":{"RequiredLength":{"type":"number","value":"1","min":"1","title":"Минимальная длина пароля"},"RequireNonAlphanumeric":{"type":"bool","value":"false","title":"Требовать спецсимвол"},"RequireLowercase":{"type":"bool","value":"false","title":"Требовать строчную букву"},"RequireUppercase":{"type":"bool","value":"false","title":"Требовать заглавную букву"},"RequireDigit":{"type":"bool","value":"false","title":"Требовать цифру"},"PasswordLifetime":{"type":"number","value":"0","min":"0","title":"Срок жизни пароля, дни"}}}"""],
               schema: "BusinessKit");

            // securitylogs: read by AuditService.ClearSecurityAuditRecords (daily job), HangfireController.GetJobs
            migrationBuilder.InsertData(
               table: "Settings",
               columns: ["Id", "Key", "Value"],
               values: [Guid.NewGuid(), 3, """{"title":"Журналы безопасности","settings":{"SecurityLogsLifetime":{"type":"number","value":"90","min":"1","title":"Срок хранения журналов безопасности, дни"}}}"""],
               schema: "BusinessKit");

            // adlogin: read by AuthService.Login, AuxiliaryApiController.GetSettingsAsync, SettingsApiController.GetAdSettings, SettingsService.GetTypedLdapSettings (LdapProvider, SettingsApiController.ScheduleLdapUserImportJob)
            migrationBuilder.InsertData(
               table: "Settings",
               columns: ["Id", "Key", "Value"],
               values: [Guid.NewGuid(), 4, """{"title":"Вход через Active Directory","settings":{"EnableAdLogin":{"type":"bool","value":"false","title":"Включить вход через Active Directory"},"LdapSearchSizeLimit":{"type":"number","value":"5000","min":"100","title":"Лимит запроса пользователей LDAP"}}}"""],
               schema: "BusinessKit");

            // failedaccess: read by AuthService.GetAuthenticatedUserByCredentials and BlockUserTask (AuthService.Login)
            migrationBuilder.InsertData(
               table: "Settings",
               columns: ["Id", "Key", "Value"],
               values: [Guid.NewGuid(), 6, """{"title":"Неудачные попытки входа","settings":{"Enabled":{"type":"bool","value":"false","title":"Включено"},"FailedAccessCount":{"type":"number","value":"5","min":"1","title":"Допустимое число неудачных попыток"},"BlockedOnSettings":{"type":"number","value":"15","min":"1","title":"Время блокировки, мин"},"FailedAccessAction":{"type":"select","title":"Действие при превышении","isMulti":"false","options":[{"value":"BlockedOn","title":"Заблокировать на время","isSelected":"true"},{"value":"MakeInactive","title":"Сделать неактивным","isSelected":"false"}]}}}"""],
               schema: "BusinessKit");

            // allocation: read by PropertyMaterializerService.GetCurrencyAsync, SettingsService.GetTypedAllocationSettings (SettingsApiController.GetAllocationSettingsAsync), AccessEvaluationService.ApplyModuleRestrictions, SettingsSeeder
            migrationBuilder.InsertData(
               table: "Settings",
               columns: ["Id", "Key", "Value"],
               values: [Guid.NewGuid(), 7, """{"title":"Распределение","settings":{"Enabled":{"type":"bool","value":"false","title":"Включено"},"Fields":{"type":"select","title":"Поля распределения","isOptional":"true","isMulti":"true","isRemoteSource":"true","options":[]},"Currency":{"type":"string","value":"RUB","title":"Валюта"}}}"""],
               schema: "BusinessKit");

            // agreement: read by SettingsService.IsApprovalEnabled (Map*, Approval*, DiscardService, MapBranchesController, ...), ChatService.SendChatByProcess, TaskRecorderExportService.ExportAlgorithmicProject/ExportCompiledBpmn, BusinessProcessesService.AddSystemProperties, SettingsSeeder
            migrationBuilder.InsertData(
               table: "Settings",
               columns: ["Id", "Key", "Value"],
               values: [Guid.NewGuid(), 8, """{"title":"Согласование","settings":{"Enabled":{"type":"bool","value":"false","title":"Включено"},"AgreementRoles":{"type":"select","title":"Роли согласующих","isOptional":"true","isMulti":"true","isRemoteSource":"true","options":[]},"AgreementUsers":{"type":"select","title":"Согласующие пользователи","isOptional":"true","isMulti":"true","isRemoteSource":"true","options":[]},"AgreementCustomUsers":{"type":"select","title":"Другие согласующие","isOptional":"true","isMulti":"true","isRemoteSource":"true","options":[]}}}"""],
               schema: "BusinessKit");

            // taskmonitor: read by TaskRecorderSettingsController.GetAnalyticUrl, LicenceMetricsProvider.GetMetrics, BackgroundJobs Startup.SetupRecorderJobs, SettingsService.CreateOrUpdateSettingAsync, AccessEvaluationService.ApplyModuleRestrictions
            migrationBuilder.InsertData(
               table: "Settings",
               columns: ["Id", "Key", "Value"],
               values: [Guid.NewGuid(), 9, """{"title":"Мониторинг задач","settings":{"Enabled":{"type":"bool","value":"false","title":"Включено"},"AnalyticUrl":{"type":"string","value":"","title":"Адрес аналитики"}}}"""],
               schema: "BusinessKit");

            // processmining: read by AccessEvaluationService.ApplyModuleRestrictions (tolerates no row; the row lets SettingsApiController.CreateOrUpdateLSettings switch the module on)
            migrationBuilder.InsertData(
               table: "Settings",
               columns: ["Id", "Key", "Value"],
               values: [Guid.NewGuid(), 12, """{"title":"Анализ процессов","settings":{"Enabled":{"type":"bool","value":"false","title":"Включено"}}}"""],
               schema: "BusinessKit");

            // number: read by AdministrationMetricsProvider.GetMetrics
            migrationBuilder.InsertData(
               table: "Settings",
               columns: ["Id", "Key", "Value"],
               values: [Guid.NewGuid(), 17, """{"title":"Нумерация карт","settings":{"Type":{"type":"number","value":"0","min":"0","max":"1","title":"Тип нумерации (0 — автоматическая, 1 — полуавтоматическая)"}}}"""],
               schema: "BusinessKit");

            // chatAi: the value that the last UpdateData of key 10 (20250822080205_UpdateEvvivioAssistantSettings) sets, with the
            // Completion and Embedding groups of 20260929081850_RestoreAiAssistantProviderSettings; read by AiSettingsProvider,
            // AiAssistantSettingsApiController, SettingsService.GetChatAiSettings, AccessEvaluationService.ApplyModuleRestrictions
            migrationBuilder.InsertData(
               table: "Settings",
               columns: ["Id", "Key", "Value"],
               values: [Guid.NewGuid(), 10, """{"title":"Evvivio Ассистент","settings":{"Enabled":{"type":"bool", "value":"false", "title":"Включено"},"BeldaVioBindingSecret":{"type":"password", "isOptional":"true", "value":"", "title":"Url к BeldaVio серверу"},"Completion":"""
                   + """{"type":"group","title":"Completion","settings":{"Provider":{"type":"string","value":"","title":"Provider"},"Endpoint":{"type":"string","value":"","title":"Endpoint"},"ModelID":{"type":"string","value":"","title":"Model ID"},"ApiKey":{"type":"password","value":"","title":"API Key"},"MaxTokens":{"type":"number","value":"","title":"Max Tokens"},"TimeoutMs":{"type":"number","value":"","title":"Timeout Ms"},"ClientId":{"type":"string","value":"","title":"Client Id"},"ClientSecret":{"type":"password","value":"","title":"Client Secret"},"Scope":{"type":"string","value":"","title":"Scope"},"MaxOutputTokens":{"type":"number","value":"","title":"Max Output Tokens"}}},"Embedding":"""
                   + """{"type":"group","title":"Embedding","settings":{"Provider":{"type":"string","value":"","title":"Provider"},"Endpoint":{"type":"string","value":"","title":"Endpoint"},"ModelID":{"type":"string","value":"","title":"Model ID"},"ApiKey":{"type":"password","value":"","title":"API Key"},"Dimensions":{"type":"number","value":"","title":"Dimensions"}}}}}"""],
               schema: "BusinessKit");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_BaseTypes_Types_PropertyTypeId",
                schema: "BusinessKit",
                table: "BaseTypes");

            migrationBuilder.DropForeignKey(
                name: "FK_DynamicTables_Types_PropertyTypeId",
                schema: "BusinessKit",
                table: "DynamicTables");

            migrationBuilder.DropForeignKey(
                name: "FK_PropertyTemplates_Types_TypeId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropForeignKey(
                name: "FK_ValueTemplate_PropertyTemplates_PropertyTemplateId",
                schema: "BusinessKit",
                table: "ValueTemplate");

            migrationBuilder.DropForeignKey(
                name: "FK_ProcessSearchSettings_UserEventMaskSetting_EventMaskId",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            migrationBuilder.DropTable(
                name: "AccessRulePermissions",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AccessRuleResources",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ActivePointers",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ActivityEvents",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AllocationEntries",
                schema: "ProcessModeling");

            migrationBuilder.DropTable(
                name: "Allocations",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AllocationSettings",
                schema: "ProcessModeling");

            migrationBuilder.DropTable(
                name: "AnalyticEffectivePropertyValues",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AnalyticHierarchies",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ApprovalApproverRuns",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ApprovalProcessHistories",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ApprovalStageDeputies",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AppVersions",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AutomationCandidateHiddenEvents",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "background_jobs",
                schema: "public");

            migrationBuilder.DropTable(
                name: "CanvasPropertyDisplayItems",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ChatAiMessages",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Chats",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ClassifiedPrograms",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Configurations",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "CredentialInfos",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataCollectionRuleTaskRecorder",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSetObjectSourceNotationElements",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSetObjectSourcePropertyMappings",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSetPropertyTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSetRelationshipChildFields",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSetRelationshipParentFields",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSetTagRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DetectedProcessNames",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DynamicFieldModelRelationship",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DynamicFieldQueryTemplate",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DynamicTableTagRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "EntityAccessRequests",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "EntityShares",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Events",
                schema: "EventStore");

            migrationBuilder.DropTable(
                name: "ExternalLinks",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "FTEProcessSystem",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Groups",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "LdapUserConnectorSettings",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "LevelSettingNotation",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "LevelSettingNotationElement",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "LicenseAllocationRules",
                schema: "Licensing");

            migrationBuilder.DropTable(
                name: "MapComments",
                schema: "ProcessModeling");

            migrationBuilder.DropTable(
                name: "MapLevelRelations",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MapLinkEdges",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MapProjections",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MapReferenceEdges",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MapRelationErrorLogs",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MapTaskRecorderProjects",
                schema: "ProcessModeling");

            migrationBuilder.DropTable(
                name: "MatrixAdditionalProperties",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MigrationRun",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MonitoringAlertMonitoringAlertInfo",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MonitorLicenseHistoryRecords",
                schema: "Licensing");

            migrationBuilder.DropTable(
                name: "NodeTemplatePropertyTemplate",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "NotationConnectorPropertyTemplate",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "NotationConnectorStyles",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "NotationElementPropertyTemplate",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Notifications",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "OpenIdUserConnectorSettings",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "PersonalAccessTokens",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ProcessMiningLicenses",
                schema: "Licensing");

            migrationBuilder.DropTable(
                name: "ProcessNameDetectionStates",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ProductHierarchies",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ProductLinkEdges",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ProductObjectInstanceSnapshots",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ProductPropertyValues",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ProjectionOutbox",
                schema: "EventStore");

            migrationBuilder.DropTable(
                name: "PropertyCascadeEdges",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "PropertyTemplateSnapshots",
                schema: "ProcessModeling");

            migrationBuilder.DropTable(
                name: "PSLicenseConfigs",
                schema: "Licensing");

            migrationBuilder.DropTable(
                name: "PublishedVersions",
                schema: "EventStore");

            migrationBuilder.DropTable(
                name: "RecordingRuleProhibitionExceptions",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ReferenceData",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "RegulationTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "RelationDatasetChildFields",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "RelationDatasetParentFields",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "RoleClaims",
                schema: "Identity");

            migrationBuilder.DropTable(
                name: "Settings",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Snapshots",
                schema: "EventStore");

            migrationBuilder.DropTable(
                name: "StorageFiles",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "StructureNode",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskMiningHypothesis",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderAbsences",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderEventXPathEntry",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderProjectLogNodes",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderSchedules",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderTaskRecorderProject",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderTaskRecorderProjectLog",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecordProjectTaskTemplateEvent",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecordScreenshots",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecordSeriesTaskRecorder",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecordSeriesTaskRecorderProject",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UniversalRecorderLogActions",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserClaims",
                schema: "Identity");

            migrationBuilder.DropTable(
                name: "UserConnectorLoadSchedulers",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserConnectorReferences",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserEvents",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserFavoriteMaps",
                schema: "ProcessModeling");

            migrationBuilder.DropTable(
                name: "UserLicenseActivationHistoryRecords",
                schema: "Licensing");

            migrationBuilder.DropTable(
                name: "UserLicenseRelationships",
                schema: "Licensing");

            migrationBuilder.DropTable(
                name: "UserLogins",
                schema: "Identity");

            migrationBuilder.DropTable(
                name: "UserRoles",
                schema: "Identity");

            migrationBuilder.DropTable(
                name: "UsersAuditLogs",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserSessions",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserTokens",
                schema: "Identity");

            migrationBuilder.DropTable(
                name: "WorkingProgramWorkingProgramDepartment",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AccessRules",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ApprovalStageRuns",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ApprovalStageApprovers",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "CanvasPropertyDisplaySettings",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ChatAis",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataCollectionRules",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSetObjectSources",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSetTags",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ModelRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DynamicTableTags",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "FteProcessesEstimate",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Matrices",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MonitoringAlertInfos",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MonitoringAlerts",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MonitorLicenses",
                schema: "Licensing");

            migrationBuilder.DropTable(
                name: "NodeTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "NotationConnectors",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Branches",
                schema: "EventStore");

            migrationBuilder.DropTable(
                name: "RecordingRuleProhibitions",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSetFields",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSetRelationships",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AiSessionMessages",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "StorageFolders",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DynamicCells",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderProjectActionsTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UniversalRecorderProcesses",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserConnectors",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "MatadataEvents",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserLicenses",
                schema: "Licensing");

            migrationBuilder.DropTable(
                name: "Roles",
                schema: "Identity");

            migrationBuilder.DropTable(
                name: "UserTokens",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Users",
                schema: "Identity");

            migrationBuilder.DropTable(
                name: "WorkingProgramDepartments",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "WorkingPrograms",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ApprovalProcesses",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ApprovalStages",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "LevelSettings",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "NodeFormTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "NotationElements",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "RecordingRules",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AiSessions",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderProjectActions",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderProjectLogEvents",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorders",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "WorkingProgramGroups",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Maps",
                schema: "ProcessModeling");

            migrationBuilder.DropTable(
                name: "ApprovalTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "NotationElementStyles",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Notations",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderEventTargetNode",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderProjectLogs",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderDataModel",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UniversalRecorderLogs",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderProjectLogSettings",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserTaskRecords",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecorderProjects",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "TaskRecordSeriesList",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DataSets",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AutomationCandidates",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "OrganizationalStructure",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "Types",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "PropertyTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "OrgStructTemplates",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "PropertyTemplateGroups",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "QueryTemplate",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ValueTemplate",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DynamicFields",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "BaseTypes",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DynamicTables",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "DynamicTableNode",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserEventMaskSetting",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "ProcessSearchSettings",
                schema: "BusinessKit");
        }
    }
}
