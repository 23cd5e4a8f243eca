using System.ComponentModel.DataAnnotations;

namespace WelveLia.Infrastructure.Persistence;

/// <summary>Section "DatabaseSettings": the PostgreSQL connection strings.</summary>
public class DatabaseSettings
{
    [Required]
    public string ConnectionString { get; set; } = string.Empty;
    public string? ProtectionKeysConnectionString { get; set; }
    public string? ExternalStorageConnectionString { get; set; }
}
