/*
 * Holds one calibration question with its expected keywords; Id must be set at creation, and
 * MaxScore defaults to 3.
 */
namespace WelveLia.AI.Models.ModelCalibration;

public sealed class CalibrationProbe
{
    public required string Id { get; set; }
    public string Question { get; set; } = string.Empty;
    public int MaxScore { get; set; } = 3;
    public List<string> ExpectedKeywords { get; set; } = [];
}
