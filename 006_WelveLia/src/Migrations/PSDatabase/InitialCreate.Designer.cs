#pragma warning disable MA0051
#pragma warning disable MA0048
#pragma warning disable MA0049
#pragma warning disable MA0051
#pragma warning disable MA0007
#pragma warning disable MA0016
#pragma warning disable MA0002
#pragma warning disable MA0049
#pragma warning disable MA0048
#region
using System;
using System.Linq.Expressions;
using WelveLia.Domain.Entity;
using WelveLia.Domain.Entity.BusinessKit;
using WelveLia.Domain.Entity.Identity;
using WelveLia.Domain.Entity.Media;
using WelveLia.Domain.Entity.Pmm;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
#endregion
namespace WelveLia.Migrations.PSDatabase;

public partial class InitialCreate : Migration
{
	private sealed partial class gas
	{
		public readonly static InitialCreate.gas bgex = new InitialCreate.gas();

		public gas()
		{
		}

		internal void bgqw(CreateTableBuilder<ng<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>> table)
		{
			table.PrimaryKey("PK_GroupPermission", x => new { x.GroupsId, x.PermissionsId });
			table.ForeignKey("FK_GroupPermission_Groups_GroupsId", (Expression<Func<ng<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>, object>>)((ng<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>> x) => x.GroupsId), "Groups", "Id", "BusinessKit", ReferentialAction.NoAction, ReferentialAction.Cascade);
			table.ForeignKey("FK_GroupPermission_Permissions_PermissionsId", (Expression<Func<ng<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>, object>>)((ng<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>> x) => x.PermissionsId), "Permissions", "Id", "BusinessKit", ReferentialAction.NoAction, ReferentialAction.Cascade);
		}

		internal void bgru(CreateTableBuilder<nu<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>> table)
		{
			table.PrimaryKey("PK_UserLogins", x => new { x.LoginProvider, x.ProviderKey });
			table.ForeignKey("FK_UserLogins_Users_UserId", (Expression<Func<nu<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>, object>>)((nu<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>> x) => x.UserId), "Users", "Id", "Identity", ReferentialAction.NoAction, ReferentialAction.Cascade);
		}

		internal void bgrw(CreateTableBuilder<nw<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>> table)
		{
			table.PrimaryKey("PK_UserRoles", x => new { x.UserId, x.RoleId });
			table.ForeignKey("FK_UserRoles_Roles_RoleId", (Expression<Func<nw<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>, object>>)((nw<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>> x) => x.RoleId), "Roles", "Id", "Identity", ReferentialAction.NoAction, ReferentialAction.Cascade);
			table.ForeignKey("FK_UserRoles_Users_UserId", (Expression<Func<nw<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>, object>>)((nw<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>> x) => x.UserId), "Users", "Id", "Identity", ReferentialAction.NoAction, ReferentialAction.Cascade);
		}

		internal void bgry(CreateTableBuilder<nx<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>> table)
		{
			table.PrimaryKey("PK_UserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
			table.ForeignKey("FK_UserTokens_Users_UserId", (Expression<Func<nx<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>>, object>>)((nx<OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>, OperationBuilder<AddColumnOperation>> x) => x.UserId), "Users", "Id", "Identity", ReferentialAction.NoAction, ReferentialAction.Cascade);
		}
	}
}
