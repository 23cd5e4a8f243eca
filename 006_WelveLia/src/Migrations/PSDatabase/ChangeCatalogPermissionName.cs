    /*
     * An Entity Framework Core migration that changes only stored values, not the schema: Up
     * rewrites the resource type 'Directories' to 'Catalogs' in AccessRuleResources and three
     * directory permission keys to catalog ones in AccessRulePermissions, all in the BusinessKit
     * schema. Down runs the same four raw SQL updates with old and new values swapped. Each update
     * matches its value exactly, so other strings that merely contain 'directories' stay
     * untouched.
     */
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using WelveLia.Infrastructure.Persistence.Context;

    #nullable disable

    namespace WelveLia.Migrations.PSDatabase
    {
        /// <inheritdoc />
        [DbContext(typeof(PSDatabaseContext))]
        [Migration("20250623091356_ChangeCatalogPermissionName")]
        public partial class ChangeCatalogPermissionName : Migration
        {
            /// <inheritdoc />
            protected override void Up(MigrationBuilder migrationBuilder)
            {
                // The doubled quotes inside the verbatim string become single double quotes in the
                // SQL, so schema, table and column names are quoted identifiers and keep their
                // exact case.
                migrationBuilder.Sql(@"
            UPDATE ""BusinessKit"".""AccessRuleResources"" 
            SET ""AccessRuleResourceType"" = 'Catalogs'
            WHERE ""AccessRuleResourceType"" = 'Directories'
        ");

                // Ключи доступа
                migrationBuilder.Sql(@"
            UPDATE ""BusinessKit"".""AccessRulePermissions"" 
            SET ""PermissionKey"" = 'permission.process-tools.catalogs.module.create'
            WHERE ""PermissionKey"" = 'permission.process-tools.directories.module.create'
        ");

                // Rows already holding the catalogs view key do not match the WHERE clause and are
                // left as they are.
                migrationBuilder.Sql(@"
            UPDATE ""BusinessKit"".""AccessRulePermissions"" 
            SET ""PermissionKey"" = 'permission.process-tools.catalogs.module.view'
            WHERE ""PermissionKey"" = 'permission.process-tools.directories.module.view'
        ");

                // The tags key renames the 'directory-tags' segment to 'catalog-tags', not
                // 'directories' to 'catalogs'.
                migrationBuilder.Sql(@"
            UPDATE ""BusinessKit"".""AccessRulePermissions"" 
            SET ""PermissionKey"" = 'permission.process-tools.catalog-tags.module.edit'
            WHERE ""PermissionKey"" = 'permission.process-tools.directory-tags.module.edit'
        ");
            }

            /// <inheritdoc />
            protected override void Down(MigrationBuilder migrationBuilder)
            {
                // Правила доступа
                migrationBuilder.Sql(@"
            UPDATE ""BusinessKit"".""AccessRuleResources"" 
            SET ""AccessRuleResourceType"" = 'Directories'
            WHERE ""AccessRuleResourceType"" = 'Catalogs'
        ");

                // Ключи доступа
                migrationBuilder.Sql(@"
            UPDATE ""BusinessKit"".""AccessRulePermissions"" 
            SET ""PermissionKey"" = 'permission.process-tools.directories.module.create'
            WHERE ""PermissionKey"" = 'permission.process-tools.catalogs.module.create'
        ");

                // Mirrors the view-key update in Up, turning the catalogs key back into the
                // directories one.
                migrationBuilder.Sql(@"
            UPDATE ""BusinessKit"".""AccessRulePermissions"" 
            SET ""PermissionKey"" = 'permission.process-tools.directories.module.view'
            WHERE ""PermissionKey"" = 'permission.process-tools.catalogs.module.view'
        ");

                // Restores the directory-tags edit key, the last step undoing Up.
                migrationBuilder.Sql(@"
            UPDATE ""BusinessKit"".""AccessRulePermissions"" 
            SET ""PermissionKey"" = 'permission.process-tools.directory-tags.module.edit'
            WHERE ""PermissionKey"" = 'permission.process-tools.catalog-tags.module.edit'
        ");
            }
        }
    }
