namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>Marks configurations of AuditDbContext's entities; PSDatabaseContext skips them when it applies its assembly's configurations.</summary>
public interface IAuditEntityConfiguration;
