/*
 * Business exception that requires a message and adds no other data.
 */
namespace WelveLia.Application.Exceptions.UserConnector;

public sealed class UserConnectorClaimsNotSupportedException(string message) : BusinessException(message);
