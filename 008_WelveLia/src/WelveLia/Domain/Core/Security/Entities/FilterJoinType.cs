/*
 * How filter conditions are joined: And is 0, Or is 1.
 */
using System.ComponentModel;

namespace WelveLia.Domain.Core.Security.Entities
{
    public enum FilterJoinType
    {
        [Description("And")]
        And = 0,
        [Description("Or")]
        Or = 1
    }
}
