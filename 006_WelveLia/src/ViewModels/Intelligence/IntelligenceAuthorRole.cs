/*
 * Author roles for intelligence content, where User is 1 and Assistant is 2.
 */
namespace WelveLia.ViewModels.Intelligence;

public enum IntelligenceAuthorRole
{
    User = 1,
    Assistant = 2
}
