namespace WelveLia.AI.Persistence.Configuration;

/// <summary>Marks configurations of AiDbContext, which the main context must not apply.</summary>
public interface IAiEntityConfiguration { }
