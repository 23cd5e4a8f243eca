/*
 * The kind of a status message: success, error or warning, numbered from zero.
 */
namespace WelveLia.Domain.Common.Enums;

public enum StatusMessageType
{
    Success = 0,
    Error = 1,
    Warning = 2,
}
