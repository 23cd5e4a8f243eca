/*
 * Recorder details combined with two licence kinds, light and dark, each having a presence flag
 * and nullable activation and expiration dates.
 */
namespace WelveLia.ViewModels.TaskRecorder;

public class RecorderWithLicenseViewModel
{
    public int Id { get; set; }

    /// <summary>
    /// The recorder fields use init and are fixed once the object is built; Id and licence fields
    /// stay settable.
    /// </summary>
    public string RecorderName { get; init; }

    public string RecorderDescription { get; init; }

    public string RecorderDepartment { get; init; }

    public DateTime RecorderCreatedDate { get; init; }

    public bool HasLightLicense { get; set; }

    public bool HasDarkLicense { get; set; }

    public DateTime? LightActivationDate { get; set; }

    public DateTime? DarkActivationDate { get; set; }

    public DateTime? LightExpirationDate { get; set; }

    public DateTime? DarkExpirationDate { get; set; }

}
