#pragma warning disable IDE1006 // Naming Styles

namespace WelveLia.Migrations.PSDatabase
{
    using WelveLia.Infrastructure.Persistence.Context;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250417114604_AddTaskRecorderSecretKey")]
    public partial class AddTaskRecorderSecretKey : Migration
    {
    }
}
