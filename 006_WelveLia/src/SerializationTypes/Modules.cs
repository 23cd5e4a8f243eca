namespace WelveLia.SerializationTypes
{
    /// <summary>Optional modules a licence may grant.</summary>
    public enum Modules
    {
        OnlineViewDocumentation
    }
}

namespace WelveLia
{
    /// <summary>Licensed module check. No module licence is readable here, so every module is refused.</summary>
    public static class AvailableModules
    {
        public static bool IsModuleAvailable(SerializationTypes.Modules module) => false;
    }
}
