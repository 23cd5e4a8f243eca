namespace WelveLia.Resources.FileResources;

/// <summary>
/// Binary resources of the server. The licence public keys are not in the repository, so they stay
/// empty and no licence verifies against them.
/// </summary>
public static class FileResources
{
    public static byte[] PMPublicKey => [];
    public static byte[] PSPublicKey => [];
    public static byte[] TMPublicKey => [];
    /// <summary>JSON of the filter types that get-filter-types serves; none are listed yet.</summary>
    public static byte[] filterTypes => "{}"u8.ToArray();
}
