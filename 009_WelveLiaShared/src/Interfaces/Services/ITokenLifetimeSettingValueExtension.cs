using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Shared.Interfaces.Services;
/// <summary>
/// The contract fixes only an int result; its unit is left to implementations.
/// </summary>
public interface ITokenLifetimeSettingValueExtension
{
    /// <summary>
    /// Метод получения значения настройки времени жизни токена.
    /// </summary>
    /// <param name="setting">Любое значение.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task<int> GetTokenLifetimeSettingValue(string setting, CancellationToken cancellationToken);    
}
