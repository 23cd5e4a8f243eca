using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    // ReSharper disable once InconsistentNaming
    public partial class DropOpenIdUserConnectorRedirectUri : Migration {
    }
}
