namespace WelveLia.Migrations.PSDatabase;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

public partial class AddTextDescription : Migration
{
}
