using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.AI.Migrations;

public partial class AddOcelConfigFingerprint : Migration
{
    /// <summary>
    /// EF Core creates migrations through reflection, which needs a public parameterless
    /// constructor.
    /// </summary>
    public AddOcelConfigFingerprint() { }
}
