using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    // ReSharper disable once InconsistentNaming
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260907080243_DropOpenIdUserConnectorRedirectUri")]
    public partial class DropOpenIdUserConnectorRedirectUri : Migration {
    }
}
