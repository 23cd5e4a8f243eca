/*
 * Alert info kinds; Message is 1 and Details follows implicitly as 2.
 */
namespace WelveLia.Domain.TaskMining.Enums;

public enum AlertInfoType
{
    Message = 1,
    Details
}
