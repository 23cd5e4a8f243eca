/*
 * Save choices: do not save, save, or save without triggers.
 */
namespace WelveLia.Domain.Core.Settings.Enums
{
    public enum SaveOption
    {
        NotSave = 0,
        Save = 1,
        WithoutTriggers = 2,
    }
}
