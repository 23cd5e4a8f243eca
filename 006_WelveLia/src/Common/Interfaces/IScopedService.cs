namespace WelveLia.Common.Interfaces;

/// <summary>Marker: AddServices() registers the implementing class as scoped against its first interface.</summary>
public interface IScopedService;
