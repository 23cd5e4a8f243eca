using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250822125942_AddTransitionCountToGrayRecorderProcess")]
    public partial class AddTransitionCountToGrayRecorderProcess : Migration
    {
    }
}
