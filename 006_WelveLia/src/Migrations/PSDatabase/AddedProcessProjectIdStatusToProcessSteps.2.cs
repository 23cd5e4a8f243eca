using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231102095511_AddedProcessProjectIdStatusToProcessSteps")]
    public partial class AddedProcessProjectIdStatusToProcessSteps : Migration
    {
    }
}
