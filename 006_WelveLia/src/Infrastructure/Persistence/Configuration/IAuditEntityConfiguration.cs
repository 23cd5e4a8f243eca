namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>Marks an entity configuration that belongs to the audit context, not the main one.</summary>
public interface IAuditEntityConfiguration { }
