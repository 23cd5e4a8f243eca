namespace WelveLia.Migrations.PSDatabase
{
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using WelveLia.Infrastructure.Persistence.Context;

    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240117100915_AddedChatToElement")]
    public partial class AddedChatToElement : Migration
    {
    }
}
