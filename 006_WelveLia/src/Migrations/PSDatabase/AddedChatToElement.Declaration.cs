namespace WelveLia.Migrations.PSDatabase
{
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using WelveLia.Infrastructure.Persistence.Context;

    /// <inheritdoc />
    public partial class AddedChatToElement : Migration
    {
    }
}
