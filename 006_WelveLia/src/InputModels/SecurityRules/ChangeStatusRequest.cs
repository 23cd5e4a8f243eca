/*
 * Carries one flag that asks for a status to be switched on (true) or off (false).
 */
namespace WelveLia.InputModels.SecurityRules;

public class ChangeStatusRequest
{
    public bool Enable { get; set; }
}
