namespace WelveLia.Services.BusinessProcessRegistry.Models;

// shared by scan + tree. mapTypeName/mapUrl are decorated on top of the resolution (REST actions)
public static class RegistrySpecialValues
{
    /// <summary>
    /// NotFilled has no counterpart in RegistrySystemPropValues; the other two strings match it.
    /// </summary>
    public const string NoProperty = "<no-prop>";
    public const string NotFilled = "<not-filled>";
    public const string AccessDenied = "<access-denied>";
}
