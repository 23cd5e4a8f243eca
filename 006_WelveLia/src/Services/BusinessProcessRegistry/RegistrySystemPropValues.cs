namespace WelveLia.Services.BusinessProcessRegistry;
// system pseudo-values a registry scan/tree can report instead of a real prop value
internal static class RegistrySystemPropValues
{
    /// <summary>
    /// These are the same strings as in RegistrySpecialValues; keep both sets in step.
    /// </summary>
    public const string NoProp = "<no-prop>";             // has the prop, stored value is empty
    public const string AccessDenied = "<access-denied>"; // element's card has no access to the prop
}
