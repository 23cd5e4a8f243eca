using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CS8981
namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20230803103922_AddedChatFix")]
    public partial class AddedChatFix : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
