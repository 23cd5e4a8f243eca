/*
 * Two import operations numbered by declaration order: Add is 0 and Update is 1.
 */
namespace WelveLia.ViewModels
{
    public enum ImportOperationType
    {
        Add,
        Update,

    }
}
