/*
 * Security rule kinds numbered zero to two; each Description repeats the member name for display.
 */
using System.ComponentModel;

namespace WelveLia.Domain.Core.Security.Entities
{
    public enum SecurityRuleType
    {
        [Description("Default")]
        Default = 0,
        [Description("Custom")]
        Custom = 1,
        [Description("Positive")]
        Positive = 2
    }
}
