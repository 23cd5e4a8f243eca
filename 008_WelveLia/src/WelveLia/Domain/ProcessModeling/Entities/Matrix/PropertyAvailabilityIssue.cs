namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

/// <summary>
/// Types of issues that can occur when a property is not available for the current user.
/// </summary>
public enum PropertyAvailabilityIssue
{
    /// <summary>
    /// Reference model is not confirmed or user lacks Edit+ permissions.
    /// </summary>
    AccessDenied = 1,

    /// <summary>
    /// Property or property membership has been deleted from the reference model.
    /// </summary>
    Deleted = 2,

    /// <summary>
    /// Property has MultiValue enabled, which is not supported in the Registry.
    /// </summary>
    MultiValueNotSupported = 3
}
