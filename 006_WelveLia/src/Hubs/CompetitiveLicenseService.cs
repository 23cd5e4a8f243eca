/*
 * Tracks the open socket connections of each user and returns that user's license only once the
 * last connection has stayed gone for a five-second grace period. AssignLicenseAsync adds a
 * connection id to the user's set and clears a pending disconnect stamp that is under five seconds
 * old. ReleaseLicenseAsync removes a connection and, when the set becomes empty, stamps the time,
 * waits, and rechecks that same set object. Both methods share the two dictionaries keyed by user
 * id, so a connection added during the wait keeps the license.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Services.Core.License.PS;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Shared.Extensions;

namespace WelveLia.Hubs;

public class CompetitiveLicenseService
{
    /// <summary>
    /// User id to the ids of that user's open connections; each set is changed in place, which lets
    /// a release that is waiting see connections added after it started.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<string>> _userConnections = new();
    /// <summary>
    /// Time of the user's last connection loss, kept only while a release is waiting out the grace
    /// period.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastDisconnected = new();
    private static readonly TimeSpan GracePeriod = TimeSpan.FromSeconds(5);
    private readonly EnterpriseLicensesService _enterpricePsLicensesService;
    private readonly IDateTimeProvider _timeProvider;
    private readonly ILogger<CompetitiveLicenseService> _logger;
    private readonly TimeSpan _gracePeriod = TimeSpan.FromSeconds(5);
    private readonly IServiceProvider _serviceProvider;
    public CompetitiveLicenseService(IServiceProvider serviceProvider, IDateTimeProvider timeProvider, ILogger<CompetitiveLicenseService> logger)
    {
        _serviceProvider = serviceProvider;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task AssignLicenseAsync(string userId, string connectionId)
    {
        if (!_userConnections.TryGetValue(userId, out var connections))
        {
            connections = new HashSet<string>();
            _userConnections[userId] = connections;
        }

        // A repeated connection id leaves the set unchanged.
        connections.Add(connectionId);

        // Если пользователь вернулся в течение grace period — отменить освобождение
        if (_lastDisconnected.TryGetValue(userId, out var lastDisconnect))
        {
            // Example: a loss stamped at 12:00:00 and a reconnect at 12:00:03 gives 3 seconds,
            // under 5, so the stamp is dropped; a reconnect at 12:00:06 leaves it in place.
            if ((_timeProvider.UtcNow - lastDisconnect) < _gracePeriod)
            {
                _lastDisconnected.TryRemove(userId, out _); // сбрасываем ожидание
            }
        }
    }

    public async Task ReleaseLicenseAsync(string userId, string connectionId)
    {
        // An unknown user has nothing to release.
        if (!_userConnections.TryGetValue(userId, out var connections))
            return;

        connections.Remove(connectionId);

        // Other connections are still open, so the license stays held.
        if (connections.NotEmpty())
            return;

        // Записываем, что это соединение было последним
        _lastDisconnected[userId] = _timeProvider.UtcNow;
        _logger.LogWarning("[Web Socket] [{Date}] Connection was lost for user {UserId} after 5 seconds...", DateTime.UtcNow, userId);
        // Ожидаем grace period, чтобы убедиться, что это не переподключение
        await Task.Delay(GracePeriod);

        // Проверяем, был ли пользователь переподключен за это время
        if (connections.NotEmpty())
        {
            _logger.LogWarning("[Web Socket] [{Date}] Connection was restored for user {UserId}", DateTime.UtcNow, userId);
            return;
        }

        // Освобождаем лицензию
        _userConnections.TryRemove(userId, out _);
        _lastDisconnected.TryRemove(userId, out _);
        // ILicensesService is resolved from a scope created here and disposed when the method
        // returns, so the scoped services it uses live only for this release.
        using var scope = _serviceProvider.CreateScope();
        var licenseService = scope.ServiceProvider.GetRequiredService<ILicensesService>();
        await licenseService.CollectIfConcurrent(userId, "Web Socket");
        _logger.LogWarning("[Web Socket] [{Date}] Disconnected for user {UserId}", DateTime.UtcNow, userId);
    }
}
