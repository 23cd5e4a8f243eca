/*
 * Gives the UpdateSecurityRules Entity Framework Core migration an explicit public parameterless
 * constructor that adds nothing to the base Migration setup.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable
namespace WelveLia.Migrations.PSDatabase
{
    public partial class UpdateSecurityRules : Migration
    {
        /// <summary>
        /// The empty body leaves all construction work to the base Migration constructor.
        /// </summary>
        public UpdateSecurityRules()
        {
        }
    }

}
