namespace WelveLia.Domain.Common.Interfaces;

/// <summary>
/// Marks an entity whose cached copies are dropped after each save.
/// </summary>
public interface ICachedResource;
