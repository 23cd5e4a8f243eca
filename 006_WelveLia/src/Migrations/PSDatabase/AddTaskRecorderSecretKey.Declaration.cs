#pragma warning disable IDE1006 // Naming Styles

namespace WelveLia.Migrations.PSDatabase
{
    using WelveLia.Infrastructure.Persistence.Context;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    public partial class AddTaskRecorderSecretKey : Migration
    {
    }
}
