/*
 * Message lists the absent claims comma-separated; ["email","name"] gives "email, name".
 */
namespace WelveLia.Application.Exceptions.Concrete;

public sealed class OpenIdRequiredClaimNotPresentException(string[] notPresentClaims)
	: BusinessException($"Open ID not present required claims: {string.Join(", ", notPresentClaims)}");
