using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
namespace WelveLia.Migrations.PSDatabase;

public partial class AddStorageFile : Migration {
    #region Global Serialized Data

    /// <summary>
    /// One shared instance keeps System.Text.Json's metadata cache; null properties are skipped,
    /// and FileName is written as fileName.
    /// </summary>
    static readonly JsonSerializerOptions JsonSerializerOptions = new JsonSerializerOptions() {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    #endregion
}
#pragma warning restore CA1814 // Prefer jagged arrays over multidimensional
