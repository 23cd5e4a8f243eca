/*
 * Holds one clustering request: the requesting user, the map ids to group, and a UTC creation time
 * set at construction.
 */
namespace WelveLia.Application.DTOs;

/// <summary>
/// Контракт задачи на кластеризацию
/// </summary>
public class ClusteringJobDto
{
    public string JobId { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public List<string> ProcessMapIds { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
