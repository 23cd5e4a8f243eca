/*
 * Bit flags for permitted operations: Read=1, Create=2, Any=4, Modifier=8, Update=16, so
 * Read|Update combines to 17.
 */
using System.ComponentModel;

namespace WelveLia.Domain.Common.Enums;

[Flags]
[Obsolete("Переходим на AllowedResourceOperationType, в нем нет Create т.к. он и не может быть доступной операцией над ресурсом")]
public enum AllowOperationType
{
  [Description("R")]
  Read = 1 << 0,
  [Description("C")]
  Create = 1 << 1,
  [Description("U")]
  Update = 1 << 4,
  Any = 1 << 2,
  Modifier = 1 << 3
}
