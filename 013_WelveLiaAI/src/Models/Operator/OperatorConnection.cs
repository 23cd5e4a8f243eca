namespace WelveLia.AI.Models.Operator;

/// <summary>A connection to an Operator instance that events are pulled from.</summary>
public class OperatorConnection
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string EncryptedPat { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string? HealthStatus { get; set; }
    public DateTime? LastHealthCheck { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
