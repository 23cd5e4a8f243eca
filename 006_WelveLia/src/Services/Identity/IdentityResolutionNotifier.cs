using System.Globalization;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Services.Identity;
using WelveLia.Application.Interfaces;

namespace WelveLia.Services.Identity;

/// <summary>
/// Web-реализация <see cref="IIdentityResolutionNotifier"/>: проксирует в
/// <see cref="ISignalRNotificationService"/>. Имя события —
/// <see cref="MyLinkChangedEventName"/>; фронт подписывается через
/// <c>hubConnection.on("MyLinkChanged", …)</c>. Payload: <c>{ userId, changedAt }</c>.
/// </summary>
/// <remarks>
/// Id пользователя передаётся строкой, полученной через <see cref="Guid.ToString(string, IFormatProvider)"/>
/// с Invariant-культурой. Вся работа обёрнута в try/catch: ошибка отправки SignalR-уведомления
/// только логируется и не прерывает вызывающий код.
/// </remarks>
public sealed class IdentityResolutionNotifier : IIdentityResolutionNotifier
{
    public const string MyLinkChangedEventName = "MyLinkChanged";

    private readonly ISignalRNotificationService _signalRService;
    private readonly ILogger<IdentityResolutionNotifier> _logger;

    public IdentityResolutionNotifier(
        ISignalRNotificationService signalRService,
        ILogger<IdentityResolutionNotifier> logger)
    {
        _signalRService = signalRService;
        _logger = logger;
    }


    public async Task NotifyMyLinkChangedAsync(Guid userId, CancellationToken cancellationToken)
    {
        try
        {
            // A null format gives the default "D" form (hyphenated lower-case hex); this one
            // string is both the recipient key and the UserId sent in the payload.
            var userIdString = userId.ToString(null, CultureInfo.InvariantCulture);

            await _signalRService.SendToUsersAsync(
                new[] { userIdString },
                MyLinkChangedEventName,
                new
                {
                    UserId = userIdString,
                    ChangedAt = DateTimeOffset.UtcNow
                },
                cancellationToken);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is only logged, so callers never see a
            // failure from this method.
            _logger.LogWarning(ex, "Identity SignalR notification не отправлен для User={UserId}", userId);
        }
    }
}
