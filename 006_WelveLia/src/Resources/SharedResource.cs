namespace WelveLia
{
    /// <summary>Type whose localizer reads the shared strings of Resources/SharedResource.resx.</summary>
    public class SharedResource;

    /// <summary>Type whose localizer reads the map-configuration strings.</summary>
    public class MapConfigurationResource;

    /// <summary>Marks the server assembly; its localizer reads the application strings.</summary>
    public interface IApplicationMarker;
}

// Older namespaces the code imports for SharedResource.
namespace WelveLia.Localization { }
namespace WelveLia.Shared.Resources { }
