using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

#pragma warning disable CS8981
#pragma warning disable IDE1006 // Naming Styles

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddIsRequeireAdminRightForExitToSettings : Migration
    {
    }
}
