using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240710132914_AddUserEventForTaskMining")]
    /// <inheritdoc />
    public partial class AddUserEventForTaskMining : Migration
    {
    }
}
