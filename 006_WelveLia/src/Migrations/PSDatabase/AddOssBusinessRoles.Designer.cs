using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace WelveLia.Migrations.PSDatabase;

public partial class AddOssBusinessRoles : Migration
{
    public AddOssBusinessRoles()
    {
    }
}
