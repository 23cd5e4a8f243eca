using WelveLia.SerializationTypes;

namespace WelveLia.DTOs.Core.Identity.UserConnector;

/// <summary>
/// Расширение для <see cref="OpenIdUserConnectorDTO"/>.
/// </summary>
public static class OpenIdUserConnectorDtoExtension
{
    /// <summary>
    /// Возвращает изменения между текущим и указанным <see cref="OpenIdUserConnectorDTO"/>.
    /// </summary>
    /// <param name="thisDto">Первый <see cref="OpenIdUserConnectorDTO"/> для сравнения.</param>
    /// <param name="compareDto">Второй <see cref="OpenIdUserConnectorDTO"/> для сравнения.</param>
    /// <returns>Список изменений.</returns>
    public static IEnumerable<ChangedParameterRecord> ShowDifferenceWithDto(this OpenIdUserConnectorDTO thisDto, OpenIdUserConnectorDTO compareDto)
    {
        // Changes are listed in check order: Url, UseForceRedirect, ClientId, ClientSecret. The
        // list is empty when all four match.
        List<ChangedParameterRecord> changes = [];

        // String fields are compared ordinally, so differences in case or whitespace count as
        // changes.
        if (thisDto.Url != compareDto.Url)
        {
            changes.Add(new ChangedParameterRecord(nameof(thisDto.Url), thisDto.Url, compareDto.Url));
        }

        if (thisDto.UseForceRedirect != compareDto.UseForceRedirect)
        {
            // Flags are stored as "True" or "False" text, so every change record holds strings.
            changes.Add(new ChangedParameterRecord(nameof(thisDto.UseForceRedirect), thisDto.UseForceRedirect.ToString(), compareDto.UseForceRedirect.ToString()));
        }

        if (thisDto.ClientId != compareDto.ClientId)
        {
            changes.Add(new ChangedParameterRecord(nameof(thisDto.ClientId), thisDto.ClientId, compareDto.ClientId));
        }

        if (thisDto.ClientSecret != compareDto.ClientSecret)
        {
            changes.Add(new ChangedParameterRecord(nameof(thisDto.ClientSecret), thisDto.ClientSecret, compareDto.ClientSecret));
        }

        return changes;
    }
}
