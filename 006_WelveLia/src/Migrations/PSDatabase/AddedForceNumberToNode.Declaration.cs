using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddedForceNumberToNode : Migration
    {
    }
}
