/*
 * Holds the Hangfire storage provider name and its connection string.
 */
namespace WelveLia.Infrastructure.BackgroundJobs;

public class HangfireStorageSettings {
    public string StorageProvider { get; set; } = null!;
    public string ConnectionString { get; set; } = null!;
}
