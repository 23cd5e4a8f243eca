/*
 * Agreement participant given as a User (0) or an Email (1).
 */
namespace WelveLia.Domain.ProcessModeling.Enums
{
    public enum AgreementUserType
    {
        User = 0,
        Email = 1
    }
}
