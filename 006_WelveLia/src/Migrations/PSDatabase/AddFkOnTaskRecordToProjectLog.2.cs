using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20250930100738_AddFkOnTaskRecordToProjectLog")]
    public partial class AddFkOnTaskRecordToProjectLog : Migration
    {
    }
}
