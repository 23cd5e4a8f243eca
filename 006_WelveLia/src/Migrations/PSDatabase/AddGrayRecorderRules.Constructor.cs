/*
 * Gives the AddGrayRecorderRules migration an explicit, empty public parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddGrayRecorderRules : Migration
    {
        public AddGrayRecorderRules()
        {
        }
    }
}
