namespace WelveLia.Migrations.PSDatabase
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using WelveLia.Infrastructure.Persistence.Context;

    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260506101703_AddOhsColumnsForTaskRecorder")]
    public partial class AddOhsColumnsForTaskRecorder : Migration
    {
    }
}
