#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using WelveLia.Infrastructure.Persistence.Context;

    /// <inheritdoc />
    public partial class AddedLabelPosition : Migration
    {

    }
}
