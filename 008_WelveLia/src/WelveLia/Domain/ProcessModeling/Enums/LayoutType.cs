/*
 * Layout orientation: HORIZONTAL is 0, VERTICAL is 1, by declaration order.
 */
namespace WelveLia.Domain.ProcessModeling.Enums;

public enum LayoutType
{
    HORIZONTAL,
    VERTICAL
}
