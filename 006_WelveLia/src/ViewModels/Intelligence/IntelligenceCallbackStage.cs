/*
 * Callback stages Append (1) and Replace (2). The default value 0 matches no member.
 */
namespace WelveLia.ViewModels.Intelligence;

public enum IntelligenceCallbackStage
{
    Append = 1,
    Replace = 2
}
