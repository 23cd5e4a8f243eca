#pragma warning disable CS0618
#pragma warning disable CS1591

using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddProcessProjectIdEventLog : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasDefaultSchema("BusinessKit")
                .HasAnnotation("ProductVersion", "7.0.10")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);
            
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);
            
            modelBuilder.Entity("CalloutPropertyTemplate", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("CalloutsId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("PropertyTemplatesId"), "integer");

                b.HasKey("CalloutsId", "PropertyTemplatesId");

                b.HasIndex("PropertyTemplatesId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "CalloutPropertyTemplate", "BusinessKit");
            });

            modelBuilder.Entity("DynamicCellProperty", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("KeyCellsId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("PropertiesId"), "integer");

                b.HasKey("KeyCellsId", "PropertiesId");

                b.HasIndex("PropertiesId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "DynamicCellProperty", "BusinessKit");
            });

            modelBuilder.Entity("DynamicFieldQueryTemplate", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("DynamicFieldsId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("QueryTemplatesId"), "integer");

                b.HasKey("DynamicFieldsId", "QueryTemplatesId");

                b.HasIndex("QueryTemplatesId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "DynamicFieldQueryTemplate", "BusinessKit");
            });

            modelBuilder.Entity("FileEntityProperty", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("FileEntitiesId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("PropertiesId"), "integer");

                b.HasKey("FileEntitiesId", "PropertiesId");

                b.HasIndex("PropertiesId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "FileEntityProperty", "BusinessKit");
            });

            modelBuilder.Entity("GroupPermission", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("GroupsId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("PermissionsId"), "uuid");

                b.HasKey("GroupsId", "PermissionsId");

                b.HasIndex("PermissionsId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "GroupPermission", "BusinessKit");
            });

            modelBuilder.Entity("LevelSettingNodeTemplate", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("LevelSettingsId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("NodeTemplatesId"), "integer");

                b.HasKey("LevelSettingsId", "NodeTemplatesId");

                b.HasIndex("NodeTemplatesId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "LevelSettingNodeTemplate", "BusinessKit");
            });

            modelBuilder.Entity("LevelSettingNotation", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("LevelSettingsId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("NotationsId"), "integer");

                b.HasKey("LevelSettingsId", "NotationsId");

                b.HasIndex("NotationsId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "LevelSettingNotation", "BusinessKit");
            });

            modelBuilder.Entity("LevelSettingNotationElement", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("LevelSettingsId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("NotationElementsId"), "integer");

                b.HasKey("LevelSettingsId", "NotationElementsId");

                b.HasIndex("NotationElementsId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "LevelSettingNotationElement", "BusinessKit");
            });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserClaim<string>", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ClaimType"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ClaimValue"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserId")
                        .IsRequired(), "text")
                    .HasAnnotation("AuditableIdKeyAttribute", true);

                b.HasKey("Id");

                b.HasIndex("UserId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "UserClaims", "Identity");
            });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserLogin<string>", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("LoginProvider"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ProviderKey"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ProviderDisplayName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserId")
                        .IsRequired(), "text");

                b.HasKey("LoginProvider", "ProviderKey");

                b.HasIndex("UserId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "UserLogins", "Identity");
            });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<string>", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("RoleId"), "text");

                b.HasKey("UserId", "RoleId");

                b.HasIndex("RoleId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "UserRoles", "Identity");
            });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserToken<string>", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("LoginProvider"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Value"), "text");

                b.HasKey("UserId", "LoginProvider", "Name");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "UserTokens", "Identity");
            });

            modelBuilder.Entity("NodeTemplatePropertyTemplate", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("NodeTemplatesId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("PropertyTemplatesId"), "integer");

                b.HasKey("NodeTemplatesId", "PropertyTemplatesId");

                b.HasIndex("PropertyTemplatesId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "NodeTemplatePropertyTemplate", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Infrastructure.Auditing.Trail", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("AffectedColumns"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("DateTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("NewValues"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OldValues"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("PrimaryKey"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("TableName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("TransactionId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Type"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("UserId"), "uuid");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "AuditTrails", "Auditing");
            });

            modelBuilder.Entity("WelveLia.Infrastructure.Identity.ApplicationRole", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ConcurrencyStamp")
                    .IsConcurrencyToken(), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Description"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name")
                    .HasMaxLength(256), "character varying(256)");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("NormalizedName")
                    .HasMaxLength(256), "character varying(256)");

                b.HasKey("Id");

                RelationalIndexBuilderExtensions.HasDatabaseName(b.HasIndex("NormalizedName")
                    .IsUnique(), "RoleNameIndex");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "Roles", "Identity");
            });

            modelBuilder.Entity("WelveLia.Infrastructure.Identity.ApplicationRoleClaim", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ClaimType"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ClaimValue"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("CreatedBy"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("CreatedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("RoleId")
                        .IsRequired(), "text");

                b.HasKey("Id");

                b.HasIndex("RoleId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "RoleClaims", "Identity");
            });

            modelBuilder.Entity("WelveLia.Infrastructure.Identity.ApplicationUser", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Id"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("AccessFailedCount"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ConcurrencyStamp")
                    .IsConcurrencyToken(), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("DateCreated"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Email")
                    .HasMaxLength(256), "character varying(256)");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("EmailConfirmed"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("Inactive"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsActive"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("LastLoginDate"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("LockoutEnabled"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTimeOffset?>(b.Property<DateTimeOffset?>("LockoutEnd"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("NormalizedEmail")
                    .HasMaxLength(256), "character varying(256)");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("NormalizedUserName")
                    .HasMaxLength(256), "character varying(256)");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ObjectId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("PasswordHash"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("PhoneNumber"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("PhoneNumberConfirmed"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("RefreshToken"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("RefreshTokenExpiryTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("SecurityStamp"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("TwoFactorEnabled"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserName")
                    .HasMaxLength(256), "character varying(256)");

                b.HasKey("Id");

                RelationalIndexBuilderExtensions.HasDatabaseName(b.HasIndex("NormalizedEmail"),"EmailIndex");

                RelationalIndexBuilderExtensions.HasDatabaseName(b.HasIndex("NormalizedUserName")
                    .IsUnique(), "UserNameIndex");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "Users", "Identity");
            });

            modelBuilder.Entity("WelveLia.Models.AccessRelationship", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("AllowOperation"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Hash"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Resource"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ResourceId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("SecurityRuleId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserId"), "text");

                b.HasKey("Id");

                b.HasIndex(new[] { "UserId", "ResourceId", "Resource", "AllowOperation" }, "IX_AccessRelationship");

                b.HasIndex(new[] { "UserId", "ResourceId", "Resource" }, "IX_AllowOperation_AccessRelationship");

                b.HasIndex(new[] { "Resource", "ResourceId" }, "IX_ResourceResourceId_AccessRelationship");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "AccessRelationships", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.Allocation", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("CreatedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("CreatedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("DeletedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("DeletedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("Index"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("LastModifiedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("LastModifiedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("NodeId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("PositionId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Type"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<float>(b.Property<float>("Value"), "real");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("WorkerId"), "uuid");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "Allocations", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.AllocationAddition", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("CellId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("DynamicTableId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("ProcessId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("Value"), "double precision");

                b.HasKey("Id");

                b.HasIndex("CellId");

                b.HasIndex("DynamicTableId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "AllocationAdditions", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.AllocationDailyData", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("CostBefore"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("CostCurrent"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("Date"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DepartamentId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsFull"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("PeopleBefore"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("PeopleCurrent"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("ProcessId"), "uuid");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "AllocationDailyDatas", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.AllocationDailyDataItem", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("AllocationDailyDataId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("Percent"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Position"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("Value"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Worker"), "text");

                b.HasKey("Id");

                b.HasIndex("AllocationDailyDataId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "AllocationDailyDataItem", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ApiAuditRecord", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Action"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("ActionTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Message"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OperationObject"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OperationObjectId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OperationObjectParams"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OperationResult"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<TimeSpan>(b.Property<TimeSpan>("ResponseTime"), "interval");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserName"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "ApiAuditRecords", "Auditing");
            });

            modelBuilder.Entity("WelveLia.Models.AppVersion", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("CurrentVersion"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "AppVersions", "BusinessKit");

                b.HasData(
                    new
                    {
                        Id = 1,
                        CurrentVersion = "0.9.0"
                    });
            });

            modelBuilder.Entity("WelveLia.Models.AuditRecord", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Action"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("ActionTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Comment"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("EntityId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("EntityName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("ExitTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Section"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserName"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "AuditRecords", "Auditing");
            });

            modelBuilder.Entity("WelveLia.Models.BaseType", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Category"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DataType")
                        .IsRequired(), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("EditorType")
                        .IsRequired(), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Format"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name")
                        .IsRequired(), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("PropertyTypeId"), "integer");

                b.HasKey("Id");

                b.HasIndex("PropertyTypeId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "BaseTypes", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.Callout", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("GroupId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("Height"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("Locked"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("NodeId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("NodeVersion"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Value"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("Width"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("X"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("Y"), "double precision");

                b.HasKey("Id");

                b.HasIndex("NodeId", "NodeVersion");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "Callout", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.Chat", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("Date"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("ProcessId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ProcessVersion"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Text"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("UserId"), "uuid");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "Chats", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ChatAi", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("Date"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Request"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Response"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("UserId"), "uuid");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "ChatAis", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.Connector", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("Animated"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("CreatedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("CreatedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("DeletedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("DeletedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("LastModifiedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("LastModifiedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("Locked"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("NodeId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("NodeVersion"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Style"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Text"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Type"), "text");

                b.HasKey("Id");

                b.HasIndex("NodeId", "NodeVersion");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "Connectors", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ConnectorInfo", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("ConnectorId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ConnectorTypeInfo"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("NodeId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("NodeVersion"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("PointIndex"), "integer");

                b.HasKey("Id");

                b.HasIndex("ConnectorId");

                b.HasIndex("NodeId", "NodeVersion");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "ConnectorInfo", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ConnectorWaypoint", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("ConnectorId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Index"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("X"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("Y"), "double precision");

                b.HasKey("Id");

                b.HasIndex("ConnectorId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "ConnectorWaypoint", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.CredentialInfo", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Salt"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("SecretKey"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "CredentialInfos", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.DynamicCell", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("DynamicFieldId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<long>(b.Property<long>("RowIndex"), "bigint");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("SourceCellId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Value"), "text");

                b.HasKey("Id");

                b.HasIndex("DynamicFieldId");

                b.HasIndex("SourceCellId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "DynamicCells", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.DynamicField", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Alias")
                    .IsRequired(), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("BaseTypeId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Description"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("DynamicTableId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsKey"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsRequired"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsUnique"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name")
                    .IsRequired(), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Priority"), "integer");

                b.HasKey("Id");

                b.HasIndex("BaseTypeId");

                b.HasIndex("DynamicTableId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "DynamicFields", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.DynamicTable", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("CreatedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("CreatedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("DeletedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("DeletedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Description"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsRequired"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("LastModifiedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("LastModifiedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name")
                    .IsRequired(), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OwnerId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("PropertyTypeId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("TableNodeId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("Visible"), "boolean");

                b.HasKey("Id");

                b.HasIndex("PropertyTypeId");

                b.HasIndex("TableNodeId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "DynamicTables", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.DynamicTableNode", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<double?>(b.Property<double?>("Height"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<double?>(b.Property<double?>("Width"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<double?>(b.Property<double?>("X"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<double?>(b.Property<double?>("Y"), "double precision");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "DynamicTableNode", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EventAuditRecord", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Action"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("ActionTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Message"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OperationObject"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("OperationObjectId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OperationObjectName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OperationResult"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserName"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "EventAuditRecords", "Auditing");
            });

            modelBuilder.Entity("WelveLia.Models.FileData", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<byte[]>(b.Property<byte[]>("Data"), "bytea");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("FileEntityId"), "uuid");

                b.HasKey("Id");

                b.HasIndex("FileEntityId")
                    .IsUnique();

                RelationalEntityTypeBuilderExtensions.ToTable(b, "FileData", "Storage");
            });

            modelBuilder.Entity("WelveLia.Models.FileEntity", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<byte[]>(b.Property<byte[]>("PreviewImage"), "bytea");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "FileEntities", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.Group", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ActiveDirectorySid"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Description"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name")
                    .IsRequired(), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "Groups", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.IdentityModel.UsersAuditLog", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ActionType"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Changes"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("DateModified"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("EntityId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("EntityName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ModifiedBy"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "UsersAuditLogs", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.LevelSetting", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Description"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("LevelNumber"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "LevelSettings", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ModelRelationship", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("LeftFieldId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("RightFieldId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ModelRelationshipType"), "integer");

                b.HasKey("LeftFieldId", "RightFieldId");

                b.HasIndex("RightFieldId");

                b.HasIndex("LeftFieldId", "RightFieldId")
                    .IsUnique();

                RelationalEntityTypeBuilderExtensions.ToTable(b, "ModelRelationships", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.MonitorLicense", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("BlockedUntil"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("EndDate"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("LicenseFile"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("LicenseHash"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("LicenseStatus"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("LicenseType"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("LicenseUID"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("StartDate"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("TaskRecorderId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Type"), "integer");

                b.HasKey("Id");

                b.HasIndex("TaskRecorderId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "MonitorLicenses", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.Node", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Version"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<List<Guid>>(b.Property<List<Guid>>("AgreementUsers"), "uuid[]");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("Cost"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("CreatedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("CreatedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("DeletedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("DeletedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("GroupId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("Height"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsArchived"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("LastModifiedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("LastModifiedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("LayoutType"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("Locked"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("NodeTemplateId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("NotationElementId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<bool?>(b.Property<bool?>("PaperEnabled"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("PaperType"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("ParentId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("ParentVersion"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("ProjectId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("PublishDate"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("SourceId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("SourceVersion"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Status"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("StylesId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Text"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Type"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<List<Guid>>(b.Property<List<Guid>>("UserIds"), "uuid[]");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("Width"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("X"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("Y"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ZIndex"), "integer");

                b.HasKey("Id", "Version");

                b.HasIndex("NodeTemplateId");

                b.HasIndex("NotationElementId");

                b.HasIndex("ProjectId");

                b.HasIndex("StylesId");

                b.HasIndex("ParentId", "Version");

                b.HasIndex("SourceId", "SourceVersion");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "Nodes", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.NodeFormTemplate", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("BaseType")
                        .IsRequired(), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("Height"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Style"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("StyleText"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Text"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Type")
                        .IsRequired(), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("Width"), "double precision");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "NodeFormTemplates", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.NodeTemplate", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Category"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("FunctionalType"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsChildNodesActivated"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsPropertiesActivated"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("LayoutType"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("LevelId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name")
                        .IsRequired(), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("NodeFormTemplateId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("NotationElementId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<bool?>(b.Property<bool?>("PaperEnabled"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("PaperType"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("Visible"), "boolean");

                b.HasKey("Id");

                b.HasIndex("LevelId");

                b.HasIndex("NodeFormTemplateId");

                b.HasIndex("NotationElementId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "NodeTemplates", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.Notation", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsActive"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "Notations", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.NotationElement", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("CanHaveChildren"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DisplayName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsActive"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("NotationId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Rule"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("SubType"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Type"), "text");

                b.HasKey("Id");

                b.HasIndex("NotationId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "NotationElements", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EVVIVIOTaskRecorder.ActivityDimensional", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ActiveWindow"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ClickCount"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Distance"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("EventTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("KeystrokesCount"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("PreviousEventTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ProcessName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("TaskRecorderId"), "integer");

                b.HasKey("Id");

                b.HasIndex("TaskRecorderId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "ActivityEvents", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EVVIVIOTaskRecorder.GrayRecorderLog", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("CreatedAt"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsMarked"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<TimeSpan>(b.Property<TimeSpan>("LogDuration"), "interval");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("RecorderId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("SourceRecordId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("TaskRecordId"), "uuid");

                b.HasKey("Id");

                b.HasIndex("RecorderId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "GrayRecorderLogs", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EVVIVIOTaskRecorder.GrayRecorderLogEvent", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("EventId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("EventMask"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("EventTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Info"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("MarkedEventNodeId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("SourceLogId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("TargetName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Type"), "text");

                b.HasKey("Id");

                b.HasIndex("SourceLogId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "GrayRecorderLogEvents", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EVVIVIOTaskRecorder.GrayRecorderLogNode", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("ActionId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("ActionTemplateId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("EndTaskEventId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("EventId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("EventTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("NodeType"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("ProcessId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("SecondsCost"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("SourceLogId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("StartTaskEventId"), "uuid");

                b.HasKey("Id");

                b.HasIndex("ActionId");

                b.HasIndex("ActionTemplateId");

                b.HasIndex("EventId");

                b.HasIndex("ProcessId");

                b.HasIndex("SourceLogId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "GrayRecorderLogNodes", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EVVIVIOTaskRecorder.TaskRecorderProjectActionTemplate", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("ActionId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("SecondsCost"), "integer");

                b.HasKey("Id");

                b.HasIndex("ActionId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "TaskRecorderProjectActionsTemplates", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EVVIVIOTaskRecorder.WorkingProgram", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Department"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Description"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ProcessName"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "WorkingPrograms", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.PSLicenseConfig", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("LicenseUID"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "PSLicenseConfigs", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.KeyboardInputDimensional", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("CapsLock"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("EventTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Keys"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("MetadataId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("NumLock"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("ScreenshotId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("ScrollLock"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("TaskRecordId"), "integer");

                b.HasKey("Id");

                b.HasIndex("MetadataId");

                b.HasIndex("TaskRecordId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "KeyboardInputEvents", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.MetadataDimensional", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("EventTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Guid"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OsVersion"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("RecorderId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("RecorderVersion"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ScreenHeight"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ScreenWidth"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("TaskRecordId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserName"), "text");

                b.HasKey("Id");

                b.HasIndex("RecorderId");

                b.HasIndex("TaskRecordId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "MatadataEvents", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecord", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("EndTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsEnrich"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsGrayRecord"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("StartTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("SynchronisationId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("TaskRecordSeriesId"), "integer");

                b.HasKey("Id");

                b.HasIndex("TaskRecordSeriesId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "TaskRecords", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecordProjectTaskTemplateEvent", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("ActionTemplateId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("EventMask"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Info"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("SortSequence"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("TargetName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("TaskRecorderProjectActionTemplateId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Type"), "text");

                b.HasKey("Id");

                b.HasIndex("TaskRecorderProjectActionTemplateId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "TaskRecordProjectTaskTemplateEvent", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecordScreenshot", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<byte[]>(b.Property<byte[]>("Bytes"), "bytea");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "TaskRecordScreenshots", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecordSeries", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("AutorMail"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("DeadLine"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Description"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("RecordedProcessId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("RecordedProcessVersion"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("SeriesCount"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Title"), "text");

                b.HasKey("Id");

                b.HasIndex("RecordedProcessId", "RecordedProcessVersion");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "TaskRecordSeriesList", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorder", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("Activated"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("CreationTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("DarkRecorderLicensed"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Department"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Description"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("GuidIdentifier"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsDarkRecorder"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("LastSeen"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("LightRecorderLicensed"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("LinkedToMonitorId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("UpdatedAt"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Version"), "text");

                b.HasKey("Id");

                b.HasIndex("LinkedToMonitorId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "TaskRecorders", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProject", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("CreatedAt"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("TaskRecordSeriesId"), "integer");

                b.HasKey("Id");

                b.HasIndex("TaskRecordSeriesId")
                    .IsUnique();

                RelationalEntityTypeBuilderExtensions.ToTable(b, "TaskRecorderProjects", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectAction", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("ProjectId"), "uuid");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "TaskRecorderProjectActions", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectLog", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("CreatedAt"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<TimeSpan>(b.Property<TimeSpan>("LogDuration"), "interval");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("RecorderId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("TaskRecordProjectId"), "uuid");

                b.HasKey("Id");

                b.HasIndex("RecorderId");

                b.HasIndex("TaskRecordProjectId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "TaskRecorderProjectLogs", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectLogEvent", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("EventId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("EventMask"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("EventTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Info"), "text");

                RelationalPropertyBuilderExtensions.HasDefaultValue(RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsHidden")
                        .ValueGeneratedOnAdd(), "boolean"), false);

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("MarkedEventNodeId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("ScreenshotId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("SourceLogId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("TargetName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Type"), "text");

                b.HasKey("Id");

                b.HasIndex("SourceLogId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "TaskRecorderProjectLogEvents", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectLogNode", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("ActionId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("ActionTemplateId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("EndTaskEventId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("EventId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("EventTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("NodeType"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("SecondsCost"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("SourceLogId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("StartTaskEventId"), "uuid");

                b.HasKey("Id");

                b.HasIndex("ActionId");

                b.HasIndex("ActionTemplateId");

                b.HasIndex("EventId");

                b.HasIndex("SourceLogId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "TaskRecorderProjectLogNodes", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.UIClickDimensional", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Description"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("EventTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("MetadataId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OnUIElement"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("ScreenshotId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("TaskRecordId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Type"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("X"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("XPath"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Y"), "integer");

                b.HasKey("Id");

                b.HasIndex("MetadataId");

                b.HasIndex("TaskRecordId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "UIClickEvents", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessAnalysis.CaseMetric", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<long>(b.Property<long>("Id")
                    .ValueGeneratedOnAdd(), "bigint");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<long>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("CaseId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("CycleCount"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("CycleTime"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("NormalCount"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("NormalTime"), "integer");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "CaseMetrics", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessAnalysis.EventLog", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<long>(b.Property<long>("Id")
                    .ValueGeneratedOnAdd(), "bigint");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<long>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("CaseId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ChildStatusName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("DateFrom"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("DateTo"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("StatusName"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "EventLog", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessAnalysis.StatusMetric", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<long>(b.Property<long>("Id")
                    .ValueGeneratedOnAdd(), "bigint");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<long>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ReachCaseCount"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ReachTransitionCount"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("StatusName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("UnreachCaseCount"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("UnreachTransitionCount"), "integer");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "StatusMetrics", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessAnalysis.StatusToProcessStep", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<long>(b.Property<long>("Id")
                    .ValueGeneratedOnAdd(), "bigint");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<long>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("StatusName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("StepId"), "integer");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "StatusToProcessSteps", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessMining.E2EProcessProject", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int?>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("AnalyticsUrl"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Comment"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("DateCreation"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Owner"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ProjectType"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Status"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "E2EProcessProjects", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessMining.E2EProcessPropertyList", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "E2EProcessPropertyList", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessMining.E2EProcessStep", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ETEProcessProjectId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ETEProcessStepPropertyId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("IdParent"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("NodeId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("NodeIdParent"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("NodeParentName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("StepOrder"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Version"), "integer");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "E2EProcessSteps", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessMining.E2EProcessStepPropertiesStatus", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("E2EProcessStepId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("PropertyId"), "integer");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "E2EProcessStepPropertiesStatus", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessMining.ETEProcessStepProperties", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("E2EProcessPropertyListId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("E2EProcessStepId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Value"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "ETEProcessStepProperties", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessMining.FTEProcessSystem", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("FteProcessId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("ReadyScripts"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("SystemGrade"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("TestData"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("TypeInteraction"), "text");

                b.HasKey("Id");

                b.HasIndex("FteProcessId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "FTEProcessSystem", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessMining.FteProcessEstimate", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("AutomationComplexity"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("AutomationLevel"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Benefit"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("CasesAutomationLevel"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("CoefficientAutomation"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DecisionsCount"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("DurationSystemTimeout"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("DurationWithoutSystemTimeout"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("EmployeesCount"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("EstimateComplexity"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ExpertAssessmentAutomation"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Forecast"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<double>(b.Property<double>("Fte"), "double precision");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("Input"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("InputAgreed"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("InputGrade"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<bool?>(b.Property<bool?>("IsNotNewProcess"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<bool?>(b.Property<bool?>("IsSla"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("ProjectId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("SlaTerm"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("StepsCount"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("TransactionsCount"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("TransactionsIncrease"), "boolean");

                b.HasKey("Id");

                b.HasIndex("ProjectId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "FteProcessesEstimate", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessMining.ProcessMiningProject", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("DateCreation"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("NameProcess"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("NameProject"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ProjectType"), "integer");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "ProcessMiningProjects", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.Property", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("CreatedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("CreatedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("DeletedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("DeletedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("LastModifiedBy"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("LastModifiedOn"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("NodeId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("NodeVersion"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("PropertyTemplateId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Value"), "text");

                b.HasKey("Id");

                b.HasIndex("PropertyTemplateId");

                b.HasIndex("NodeId", "NodeVersion");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "Property", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.PropertyTemplate", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("CascadeInChildProcess"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Comment"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("DefaultProperty"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("DisplayName")
                        .IsRequired(), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Formula"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsMulti"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name")
                        .IsRequired(), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("NodeTemplateId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Options"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Priority"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("PropertyGroupId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int?>(b.Property<int?>("QueryTemplateId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("TypeId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Value"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("Visible"), "boolean");

                b.HasKey("Id");

                b.HasIndex("NodeTemplateId");

                b.HasIndex("QueryTemplateId");

                b.HasIndex("TypeId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "PropertyTemplates", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.PropertyType", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "Types", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.QueryTemplate", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("DynamicTableId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("UnlimitedOutputValues"), "boolean");

                b.HasKey("Id");

                b.HasIndex("DynamicTableId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "QueryTemplate", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.RoleModel.Permission", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("AccessLevel"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Type"), "integer");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "Permissions", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.RoleModel.PermissionEntity", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("FieldId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("PermissionId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("TableId"), "uuid");

                b.HasKey("Id");

                b.HasIndex("FieldId");

                b.HasIndex("PermissionId");

                b.HasIndex("TableId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "PermissionEntity", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.SecurityAuditRecord", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Action"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("ActionTime"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ChangedParameters"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("HostAddress"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("HostName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ImportanceLevel"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Message"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OperationObject"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OperationObjectAddress"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OperationObjectName"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OperationResult"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OperationSubject"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OperationSubjectAddress"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "SecurityAuditRecords", "Auditing");
            });

            modelBuilder.Entity("WelveLia.Models.SecurityRule", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<List<WelveLia.Domain.Common.Enums.AllowOperationType>>(
                        b.Property<List<WelveLia.Domain.Common.Enums.AllowOperationType>>("AllowOperations"), "jsonb")
                    .HasAnnotation("Relational:JsonPropertyName", "modifiers");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("DateCreated"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("DateModified"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Description"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("Enable"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsDeleted"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("ModifiedBy"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Query"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<List<WelveLia.Domain.Core.Security.Entities.SecurityFilter>>(
                    b.Property<List<WelveLia.Domain.Core.Security.Entities.SecurityFilter>>("ResourceFilter"), "jsonb");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("ResourceType"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<HashSet<string>>(b.Property<HashSet<string>>("ResourceTypesIds"), "jsonb");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("SecurityRuleType"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<HashSet<int>>(b.Property<HashSet<int>>("TriggeredRuleIds"), "jsonb");

                RelationalPropertyBuilderExtensions.HasColumnType<List<WelveLia.Domain.Core.Security.Entities.SecurityFilter>>(
                    b.Property<List<WelveLia.Domain.Core.Security.Entities.SecurityFilter>>("UserFilter"), "jsonb");

                RelationalPropertyBuilderExtensions.HasColumnType<HashSet<string>>(b.Property<HashSet<string>>("UsersIds"), "jsonb");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "SecurityRules", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.Setting", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Key"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Value"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "Settings", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.StructureNode", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("DynamicCellId"), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<Guid?>(b.Property<Guid?>("ParentId"), "uuid");

                b.HasKey("Id");

                b.HasIndex("DynamicCellId");

                b.HasIndex("ParentId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "StructureNode", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.Styling", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<Guid>(b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd(), "uuid");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("BorderColor"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("BorderDashed"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("FillColor"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("FontSize"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("TextColor"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "Styling", "BusinessKit");

                b.HasAnnotation("Relational:JsonPropertyName", "style");
            });

            modelBuilder.Entity("WelveLia.Models.UserLicense", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("BlockedUntil"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("EndDate"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("LicenseFile"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("LicenseHash"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("LicenseStatus"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("LicenseType"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("LicenseUID"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("Name"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("OwnerId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("StartDate"), "timestamp with time zone");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "UserLicenses", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.UserLicenseActivationHistory", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("ActivationDate"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime?>(b.Property<DateTime?>("EndDate"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("UserLicenseId"), "integer");

                b.HasKey("Id");

                b.HasIndex("UserLicenseId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "UserLicenseActivationHistoryRecords", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.UserLicenseRelationship", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserId"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("UserLicenseId"), "integer");

                b.HasKey("Id");

                b.HasIndex("UserLicenseId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "UserLicenseRelationships", "BusinessKit");
            });

            modelBuilder.Entity("WelveLia.Models.UserToken", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("Id")
                    .ValueGeneratedOnAdd(), "integer");
                NpgsqlPropertyBuilderExtensions
                    .UseIdentityByDefaultColumn(b.Property<int>("Id"));

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("AccessToken"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<DateTime>(b.Property<DateTime>("EntryDate"), "timestamp with time zone");

                RelationalPropertyBuilderExtensions.HasColumnType<bool>(b.Property<bool>("IsBlocked"), "boolean");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("RefreshToken"), "text");

                RelationalPropertyBuilderExtensions.HasColumnType<string>(b.Property<string>("UserId"), "text");

                b.HasKey("Id");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "UserTokens", "BusinessKit");
            });

            modelBuilder.Entity("TaskRecordSeriesTaskRecorder", b =>
            {
                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("RecordersId"), "integer");

                RelationalPropertyBuilderExtensions.HasColumnType<int>(b.Property<int>("TaskRecordSeriesListId"), "integer");

                b.HasKey("RecordersId", "TaskRecordSeriesListId");

                b.HasIndex("TaskRecordSeriesListId");

                RelationalEntityTypeBuilderExtensions.ToTable(b, "TaskRecordSeriesTaskRecorder", "BusinessKit");
            });

            modelBuilder.Entity("CalloutPropertyTemplate", b =>
            {
                b.HasOne("WelveLia.Models.Callout", null)
                    .WithMany()
                    .HasForeignKey("CalloutsId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.PropertyTemplate", null)
                    .WithMany()
                    .HasForeignKey("PropertyTemplatesId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("DynamicCellProperty", b =>
            {
                b.HasOne("WelveLia.Models.DynamicCell", null)
                    .WithMany()
                    .HasForeignKey("KeyCellsId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.Property", null)
                    .WithMany()
                    .HasForeignKey("PropertiesId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("DynamicFieldQueryTemplate", b =>
            {
                b.HasOne("WelveLia.Models.DynamicField", null)
                    .WithMany()
                    .HasForeignKey("DynamicFieldsId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.QueryTemplate", null)
                    .WithMany()
                    .HasForeignKey("QueryTemplatesId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("FileEntityProperty", b =>
            {
                b.HasOne("WelveLia.Models.FileEntity", null)
                    .WithMany()
                    .HasForeignKey("FileEntitiesId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.Property", null)
                    .WithMany()
                    .HasForeignKey("PropertiesId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("GroupPermission", b =>
            {
                b.HasOne("WelveLia.Models.Group", null)
                    .WithMany()
                    .HasForeignKey("GroupsId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.RoleModel.Permission", null)
                    .WithMany()
                    .HasForeignKey("PermissionsId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("LevelSettingNodeTemplate", b =>
            {
                b.HasOne("WelveLia.Models.LevelSetting", null)
                    .WithMany()
                    .HasForeignKey("LevelSettingsId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.NodeTemplate", null)
                    .WithMany()
                    .HasForeignKey("NodeTemplatesId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("LevelSettingNotation", b =>
            {
                b.HasOne("WelveLia.Models.LevelSetting", null)
                    .WithMany()
                    .HasForeignKey("LevelSettingsId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.Notation", null)
                    .WithMany()
                    .HasForeignKey("NotationsId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("LevelSettingNotationElement", b =>
            {
                b.HasOne("WelveLia.Models.LevelSetting", null)
                    .WithMany()
                    .HasForeignKey("LevelSettingsId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.NotationElement", null)
                    .WithMany()
                    .HasForeignKey("NotationElementsId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserClaim<string>", b =>
            {
                b.HasOne("WelveLia.Infrastructure.Identity.ApplicationUser", null)
                    .WithMany()
                    .HasForeignKey("UserId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserLogin<string>", b =>
            {
                b.HasOne("WelveLia.Infrastructure.Identity.ApplicationUser", null)
                    .WithMany()
                    .HasForeignKey("UserId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserRole<string>", b =>
            {
                b.HasOne("WelveLia.Infrastructure.Identity.ApplicationRole", null)
                    .WithMany()
                    .HasForeignKey("RoleId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Infrastructure.Identity.ApplicationUser", null)
                    .WithMany()
                    .HasForeignKey("UserId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("Microsoft.AspNetCore.Identity.IdentityUserToken<string>", b =>
            {
                b.HasOne("WelveLia.Infrastructure.Identity.ApplicationUser", null)
                    .WithMany()
                    .HasForeignKey("UserId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("NodeTemplatePropertyTemplate", b =>
            {
                b.HasOne("WelveLia.Models.NodeTemplate", null)
                    .WithMany()
                    .HasForeignKey("NodeTemplatesId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.PropertyTemplate", null)
                    .WithMany()
                    .HasForeignKey("PropertyTemplatesId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("WelveLia.Infrastructure.Identity.ApplicationRoleClaim", b =>
            {
                b.HasOne("WelveLia.Infrastructure.Identity.ApplicationRole", null)
                    .WithMany()
                    .HasForeignKey("RoleId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("WelveLia.Models.AllocationAddition", b =>
            {
                b.HasOne("WelveLia.Models.DynamicCell", "Cell")
                    .WithMany()
                    .HasForeignKey("CellId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.DynamicTable", "DynamicTable")
                    .WithMany()
                    .HasForeignKey("DynamicTableId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Cell");

                b.Navigation("DynamicTable");
            });

            modelBuilder.Entity("WelveLia.Models.AllocationDailyDataItem", b =>
            {
                b.HasOne("WelveLia.Models.AllocationDailyData", null)
                    .WithMany("AllocationItems")
                    .HasForeignKey("AllocationDailyDataId");
            });

            modelBuilder.Entity("WelveLia.Models.BaseType", b =>
            {
                b.HasOne("WelveLia.Models.PropertyType", "PropertyType")
                    .WithMany()
                    .HasForeignKey("PropertyTypeId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("PropertyType");
            });

            modelBuilder.Entity("WelveLia.Models.Callout", b =>
            {
                b.HasOne("WelveLia.Models.Node", null)
                    .WithMany("Callouts")
                    .HasForeignKey("NodeId", "NodeVersion");
            });

            modelBuilder.Entity("WelveLia.Models.Connector", b =>
            {
                b.HasOne("WelveLia.Models.Node", null)
                    .WithMany("Connectors")
                    .HasForeignKey("NodeId", "NodeVersion")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("WelveLia.Models.ConnectorInfo", b =>
            {
                b.HasOne("WelveLia.Models.Connector", "Connector")
                    .WithMany("ConnectorInfos")
                    .HasForeignKey("ConnectorId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.Node", "Node")
                    .WithMany()
                    .HasForeignKey("NodeId", "NodeVersion");

                b.Navigation("Connector");

                b.Navigation("Node");
            });

            modelBuilder.Entity("WelveLia.Models.ConnectorWaypoint", b =>
            {
                b.HasOne("WelveLia.Models.Connector", "Connector")
                    .WithMany("Waypoints")
                    .HasForeignKey("ConnectorId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Connector");
            });

            modelBuilder.Entity("WelveLia.Models.DynamicCell", b =>
            {
                b.HasOne("WelveLia.Models.DynamicField", "DynamicField")
                    .WithMany("Cells")
                    .HasForeignKey("DynamicFieldId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.DynamicCell", "SourceCell")
                    .WithMany("SourceBindedCells")
                    .HasForeignKey("SourceCellId");

                b.Navigation("DynamicField");

                b.Navigation("SourceCell");
            });

            modelBuilder.Entity("WelveLia.Models.DynamicField", b =>
            {
                b.HasOne("WelveLia.Models.BaseType", "BaseType")
                    .WithMany()
                    .HasForeignKey("BaseTypeId");

                b.HasOne("WelveLia.Models.DynamicTable", "DynamicTable")
                    .WithMany("DynamicFields")
                    .HasForeignKey("DynamicTableId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("BaseType");

                b.Navigation("DynamicTable");
            });

            modelBuilder.Entity("WelveLia.Models.DynamicTable", b =>
            {
                b.HasOne("WelveLia.Models.PropertyType", "PropertyType")
                    .WithMany()
                    .HasForeignKey("PropertyTypeId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.DynamicTableNode", "TableNode")
                    .WithMany()
                    .HasForeignKey("TableNodeId");

                b.Navigation("PropertyType");

                b.Navigation("TableNode");
            });

            modelBuilder.Entity("WelveLia.Models.FileData", b =>
            {
                b.HasOne("WelveLia.Models.FileEntity", "FileEntity")
                    .WithOne("FileData")
                    .HasForeignKey("WelveLia.Models.FileData", "FileEntityId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("FileEntity");
            });

            modelBuilder.Entity("WelveLia.Models.ModelRelationship", b =>
            {
                b.HasOne("WelveLia.Models.DynamicField", "LeftField")
                    .WithMany("RelationsFKey")
                    .HasForeignKey("LeftFieldId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.DynamicField", "RightField")
                    .WithMany("RelationsPKey")
                    .HasForeignKey("RightFieldId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("LeftField");

                b.Navigation("RightField");
            });

            modelBuilder.Entity("WelveLia.Models.MonitorLicense", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorder", "TaskRecorder")
                    .WithMany()
                    .HasForeignKey("TaskRecorderId");

                b.Navigation("TaskRecorder");
            });

            modelBuilder.Entity("WelveLia.Models.Node", b =>
            {
                b.HasOne("WelveLia.Models.NodeTemplate", "NodeTemplate")
                    .WithMany()
                    .HasForeignKey("NodeTemplateId");

                b.HasOne("WelveLia.Models.NotationElement", "NotationElement")
                    .WithMany()
                    .HasForeignKey("NotationElementId");

                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProject", "Project")
                    .WithMany()
                    .HasForeignKey("ProjectId");

                b.HasOne("WelveLia.Models.Styling", "Styles")
                    .WithMany()
                    .HasForeignKey("StylesId");

                b.HasOne("WelveLia.Models.Node", null)
                    .WithMany("Children")
                    .HasForeignKey("ParentId", "Version");

                b.HasOne("WelveLia.Models.Node", "Source")
                    .WithMany()
                    .HasForeignKey("SourceId", "SourceVersion");

                b.Navigation("NodeTemplate");

                b.Navigation("NotationElement");

                b.Navigation("Project");

                b.Navigation("Source");

                b.Navigation("Styles");
            });

            modelBuilder.Entity("WelveLia.Models.NodeTemplate", b =>
            {
                b.HasOne("WelveLia.Models.LevelSetting", "Level")
                    .WithMany("Templates")
                    .HasForeignKey("LevelId")
                    .OnDelete(DeleteBehavior.Cascade);

                b.HasOne("WelveLia.Models.NodeFormTemplate", "NodeFormTemplate")
                    .WithMany()
                    .HasForeignKey("NodeFormTemplateId");

                b.HasOne("WelveLia.Models.NotationElement", "NotationElement")
                    .WithMany("NodeTemplates")
                    .HasForeignKey("NotationElementId");

                b.Navigation("Level");

                b.Navigation("NodeFormTemplate");

                b.Navigation("NotationElement");
            });

            modelBuilder.Entity("WelveLia.Models.NotationElement", b =>
            {
                b.HasOne("WelveLia.Models.Notation", "Notation")
                    .WithMany("NotationElements")
                    .HasForeignKey("NotationId");

                b.Navigation("Notation");
            });

            modelBuilder.Entity("WelveLia.Models.EVVIVIOTaskRecorder.ActivityDimensional", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorder", "Recorder")
                    .WithMany()
                    .HasForeignKey("TaskRecorderId");

                b.Navigation("Recorder");
            });

            modelBuilder.Entity("WelveLia.Models.EVVIVIOTaskRecorder.GrayRecorderLog", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorder", "Recorder")
                    .WithMany()
                    .HasForeignKey("RecorderId");

                b.Navigation("Recorder");
            });

            modelBuilder.Entity("WelveLia.Models.EVVIVIOTaskRecorder.GrayRecorderLogEvent", b =>
            {
                b.HasOne("WelveLia.Models.EVVIVIOTaskRecorder.GrayRecorderLog", null)
                    .WithMany("LogEvents")
                    .HasForeignKey("SourceLogId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("WelveLia.Models.EVVIVIOTaskRecorder.GrayRecorderLogNode", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectAction", "Action")
                    .WithMany()
                    .HasForeignKey("ActionId");

                b.HasOne("WelveLia.Models.EVVIVIOTaskRecorder.TaskRecorderProjectActionTemplate", "ActionTemplate")
                    .WithMany()
                    .HasForeignKey("ActionTemplateId");

                b.HasOne("WelveLia.Models.EVVIVIOTaskRecorder.GrayRecorderLogEvent", "Event")
                    .WithMany()
                    .HasForeignKey("EventId");

                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProject", "Process")
                    .WithMany()
                    .HasForeignKey("ProcessId");

                b.HasOne("WelveLia.Models.EVVIVIOTaskRecorder.GrayRecorderLog", null)
                    .WithMany("Nodes")
                    .HasForeignKey("SourceLogId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Action");

                b.Navigation("ActionTemplate");

                b.Navigation("Event");

                b.Navigation("Process");
            });

            modelBuilder.Entity("WelveLia.Models.EVVIVIOTaskRecorder.TaskRecorderProjectActionTemplate", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectAction", null)
                    .WithMany("Templates")
                    .HasForeignKey("ActionId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.KeyboardInputDimensional", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.MetadataDimensional", "MetadataDimensional")
                    .WithMany()
                    .HasForeignKey("MetadataId");

                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecord", "Record")
                    .WithMany("KeyboardEvents")
                    .HasForeignKey("TaskRecordId");

                b.Navigation("MetadataDimensional");

                b.Navigation("Record");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.MetadataDimensional", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorder", "Recorder")
                    .WithMany()
                    .HasForeignKey("RecorderId");

                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecord", null)
                    .WithMany("RecordMetadata")
                    .HasForeignKey("TaskRecordId");

                b.Navigation("Recorder");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecord", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecordSeries", "RecordSeries")
                    .WithMany("TaskRecords")
                    .HasForeignKey("TaskRecordSeriesId");

                b.Navigation("RecordSeries");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecordProjectTaskTemplateEvent", b =>
            {
                b.HasOne("WelveLia.Models.EVVIVIOTaskRecorder.TaskRecorderProjectActionTemplate", null)
                    .WithMany("Events")
                    .HasForeignKey("TaskRecorderProjectActionTemplateId");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecordSeries", b =>
            {
                b.HasOne("WelveLia.Models.Node", "RecordedProcess")
                    .WithMany()
                    .HasForeignKey("RecordedProcessId", "RecordedProcessVersion");

                b.Navigation("RecordedProcess");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorder", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorder", "LinkedToMonitor")
                    .WithMany("LinkedMonitors")
                    .HasForeignKey("LinkedToMonitorId");

                b.Navigation("LinkedToMonitor");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProject", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecordSeries", "TaskRecordSeries")
                    .WithOne()
                    .HasForeignKey("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProject", "TaskRecordSeriesId");

                b.Navigation("TaskRecordSeries");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectLog", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorder", "Recorder")
                    .WithMany()
                    .HasForeignKey("RecorderId");

                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProject", null)
                    .WithMany("Logs")
                    .HasForeignKey("TaskRecordProjectId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Recorder");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectLogEvent", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectLog", null)
                    .WithMany("LogEvents")
                    .HasForeignKey("SourceLogId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectLogNode", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectAction", "Action")
                    .WithMany()
                    .HasForeignKey("ActionId");

                b.HasOne("WelveLia.Models.EVVIVIOTaskRecorder.TaskRecorderProjectActionTemplate", "ActionTemplate")
                    .WithMany()
                    .HasForeignKey("ActionTemplateId");

                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectLogEvent", "Event")
                    .WithMany()
                    .HasForeignKey("EventId");

                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectLog", null)
                    .WithMany("Nodes")
                    .HasForeignKey("SourceLogId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Action");

                b.Navigation("ActionTemplate");

                b.Navigation("Event");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.UIClickDimensional", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.MetadataDimensional", "MetadataDimensional")
                    .WithMany()
                    .HasForeignKey("MetadataId");

                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecord", "Record")
                    .WithMany("UIClickEvents")
                    .HasForeignKey("TaskRecordId");

                b.Navigation("MetadataDimensional");

                b.Navigation("Record");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessMining.FTEProcessSystem", b =>
            {
                b.HasOne("WelveLia.Models.ProcessMining.FteProcessEstimate", "FteProcess")
                    .WithMany("Systems")
                    .HasForeignKey("FteProcessId");

                b.Navigation("FteProcess");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessMining.FteProcessEstimate", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProject", "Project")
                    .WithMany()
                    .HasForeignKey("ProjectId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Project");
            });

            modelBuilder.Entity("WelveLia.Models.Property", b =>
            {
                b.HasOne("WelveLia.Models.PropertyTemplate", "PropertyTemplate")
                    .WithMany("Properties")
                    .HasForeignKey("PropertyTemplateId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.Node", "Node")
                    .WithMany("Properties")
                    .HasForeignKey("NodeId", "NodeVersion")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Node");

                b.Navigation("PropertyTemplate");
            });

            modelBuilder.Entity("WelveLia.Models.PropertyTemplate", b =>
            {
                b.HasOne("WelveLia.Models.NodeTemplate", "NodeTemplate")
                    .WithMany("Properties")
                    .HasForeignKey("NodeTemplateId");

                b.HasOne("WelveLia.Models.QueryTemplate", "QueryTemplate")
                    .WithMany()
                    .HasForeignKey("QueryTemplateId");

                b.HasOne("WelveLia.Models.PropertyType", "Type")
                    .WithMany()
                    .HasForeignKey("TypeId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("NodeTemplate");

                b.Navigation("QueryTemplate");

                b.Navigation("Type");
            });

            modelBuilder.Entity("WelveLia.Models.QueryTemplate", b =>
            {
                b.HasOne("WelveLia.Models.DynamicTable", "DynamicTable")
                    .WithMany()
                    .HasForeignKey("DynamicTableId");

                b.Navigation("DynamicTable");
            });

            modelBuilder.Entity("WelveLia.Models.RoleModel.PermissionEntity", b =>
            {
                b.HasOne("WelveLia.Models.DynamicField", "Field")
                    .WithMany("PermissionEntities")
                    .HasForeignKey("FieldId");

                b.HasOne("WelveLia.Models.RoleModel.Permission", null)
                    .WithMany("WhiteList")
                    .HasForeignKey("PermissionId");

                b.HasOne("WelveLia.Models.DynamicTable", "Table")
                    .WithMany("PermissionEntities")
                    .HasForeignKey("TableId");

                b.Navigation("Field");

                b.Navigation("Table");
            });

            modelBuilder.Entity("WelveLia.Models.StructureNode", b =>
            {
                b.HasOne("WelveLia.Models.DynamicCell", "DynamicCell")
                    .WithMany("StructureNodes")
                    .HasForeignKey("DynamicCellId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.StructureNode", "Parent")
                    .WithMany("Children")
                    .HasForeignKey("ParentId")
                    .OnDelete(DeleteBehavior.SetNull);

                b.Navigation("DynamicCell");

                b.Navigation("Parent");
            });

            modelBuilder.Entity("WelveLia.Models.UserLicenseActivationHistory", b =>
            {
                b.HasOne("WelveLia.Models.UserLicense", "UserLicense")
                    .WithMany("UserLicenseActivationHistories")
                    .HasForeignKey("UserLicenseId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("UserLicense");
            });

            modelBuilder.Entity("WelveLia.Models.UserLicenseRelationship", b =>
            {
                b.HasOne("WelveLia.Models.UserLicense", "UserLicense")
                    .WithMany("UserLicenseRelationships")
                    .HasForeignKey("UserLicenseId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("UserLicense");
            });

            modelBuilder.Entity("TaskRecordSeriesTaskRecorder", b =>
            {
                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecorder", null)
                    .WithMany()
                    .HasForeignKey("RecordersId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.Models.EvvivioTaskRecorder.TaskRecordSeries", null)
                    .WithMany()
                    .HasForeignKey("TaskRecordSeriesListId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("WelveLia.Models.AllocationDailyData", b =>
            {
                b.Navigation("AllocationItems");
            });

            modelBuilder.Entity("WelveLia.Models.Connector", b =>
            {
                b.Navigation("ConnectorInfos");

                b.Navigation("Waypoints");
            });

            modelBuilder.Entity("WelveLia.Models.DynamicCell", b =>
            {
                b.Navigation("SourceBindedCells");

                b.Navigation("StructureNodes");
            });

            modelBuilder.Entity("WelveLia.Models.DynamicField", b =>
            {
                b.Navigation("Cells");

                b.Navigation("PermissionEntities");

                b.Navigation("RelationsFKey");

                b.Navigation("RelationsPKey");
            });

            modelBuilder.Entity("WelveLia.Models.DynamicTable", b =>
            {
                b.Navigation("DynamicFields");

                b.Navigation("PermissionEntities");
            });

            modelBuilder.Entity("WelveLia.Models.FileEntity", b =>
            {
                b.Navigation("FileData");
            });

            modelBuilder.Entity("WelveLia.Models.LevelSetting", b =>
            {
                b.Navigation("Templates");
            });

            modelBuilder.Entity("WelveLia.Models.Node", b =>
            {
                b.Navigation("Callouts");

                b.Navigation("Children");

                b.Navigation("Connectors");

                b.Navigation("Properties");
            });

            modelBuilder.Entity("WelveLia.Models.NodeTemplate", b =>
            {
                b.Navigation("Properties");
            });

            modelBuilder.Entity("WelveLia.Models.Notation", b =>
            {
                b.Navigation("NotationElements");
            });

            modelBuilder.Entity("WelveLia.Models.NotationElement", b =>
            {
                b.Navigation("NodeTemplates");
            });

            modelBuilder.Entity("WelveLia.Models.EVVIVIOTaskRecorder.GrayRecorderLog", b =>
            {
                b.Navigation("LogEvents");

                b.Navigation("Nodes");
            });

            modelBuilder.Entity("WelveLia.Models.EVVIVIOTaskRecorder.TaskRecorderProjectActionTemplate", b =>
            {
                b.Navigation("Events");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecord", b =>
            {
                b.Navigation("KeyboardEvents");

                b.Navigation("RecordMetadata");

                b.Navigation("UIClickEvents");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecordSeries", b =>
            {
                b.Navigation("TaskRecords");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorder", b =>
            {
                b.Navigation("LinkedMonitors");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProject", b =>
            {
                b.Navigation("Logs");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectAction", b =>
            {
                b.Navigation("Templates");
            });

            modelBuilder.Entity("WelveLia.Models.EvvivioTaskRecorder.TaskRecorderProjectLog", b =>
            {
                b.Navigation("LogEvents");

                b.Navigation("Nodes");
            });

            modelBuilder.Entity("WelveLia.Models.ProcessMining.FteProcessEstimate", b =>
            {
                b.Navigation("Systems");
            });

            modelBuilder.Entity("WelveLia.Models.PropertyTemplate", b =>
            {
                b.Navigation("Properties");
            });

            modelBuilder.Entity("WelveLia.Models.RoleModel.Permission", b =>
            {
                b.Navigation("WhiteList");
            });

            modelBuilder.Entity("WelveLia.Models.StructureNode", b =>
            {
                b.Navigation("Children");
            });

            modelBuilder.Entity("WelveLia.Models.UserLicense", b =>
            {
                b.Navigation("UserLicenseActivationHistories");

                b.Navigation("UserLicenseRelationships");
            });
        }
    }
}
