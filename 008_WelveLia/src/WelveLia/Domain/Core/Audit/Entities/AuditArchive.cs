namespace WelveLia.Domain.Core.Audit.Entities;

/// <summary>
/// An archive file of audit records: its path, kind of log, date and content hash.
/// </summary>
public class AuditArchive
{
    public Guid Id { get; set; }
    public string Path { get; set; }
    public DateTime DateStamp { get; set; }
    public string LogType { get; set; }
    public string Hash { get; set; }
}
