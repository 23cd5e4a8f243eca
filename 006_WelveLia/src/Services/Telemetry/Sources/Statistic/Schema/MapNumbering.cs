/*
 * Byte-backed map numbering modes, where Auto is 0 and SemiAuto is 1.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema
{
    public enum MapNumbering : byte
    {
        Auto = 0,
        SemiAuto = 1
    }
}
