using System.Security.Cryptography;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Валидация подписи HMAC-SHA256 для webhook-эндпоинтов.
///
/// `X-Signature` отправляется в hex-формате (нижний регистр). Сравнение выполняется в константном времени, чтобы исключить
/// timing-attack. Не знает про компоненты автоматизации, секреты связей и connector-bearer: только алгоритм проверки.
/// </summary>
public sealed class IngestionSignatureValidator
{
	public bool Validate(string body, string signature, string secret)
	{
		using var hmac = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(secret));
		var hash = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(body));
		var expected = Convert.ToHexString(hash).ToLowerInvariant();
		// The signature must be the lowercase hex of the UTF-8 body; uppercase hex or a different
		// length never matches, because FixedTimeEquals returns false on unequal lengths.
		return CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(expected), System.Text.Encoding.UTF8.GetBytes(signature));
	}
}
