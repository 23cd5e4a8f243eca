/*
 * Category values with explicit numbers: DB is 1, File 2, DWH 3.
 */
namespace WelveLia.Domain.ProcessModeling.Enums
{
    public enum Category
    {
        DB = 1,
        File = 2,
        DWH = 3
    }
}
