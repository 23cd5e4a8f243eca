/*
 * Authenticates task recorder clients and registers new ones in the recorder table.
 * RegisterNewRecorder looks for an existing recorder matching any of the client's identifiers. It
 * either reuses that row, clearing its secret, or inserts a new one with a fresh GUID and time
 * zone. GenerateJwtToken finds a recorder by GUID and issues a secret on first contact or checks
 * the supplied one in constant time. It then refreshes device and user identifiers and returns a
 * 14-day HMAC-SHA256 token. Both paths read soft-deleted rows through IgnoreQueryFilters, and
 * issuing a token clears IsDeleted.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using WelveLia.Application.DTOs.TaskRecorder;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Auth;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.TaskRecorder;

namespace WelveLia.Services.TaskMining;

public class TaskRecorderAuthService : ITaskRecorderAuthService
{
    private readonly PSDatabaseContext _db;
    private readonly IDateTimeProvider _timeProvider;
    private readonly TaskRecordersResolver _resolver;
    private readonly IConfiguration _configuration;
    private readonly IClickhouseTransferService _clickhouseTransferService;

    public TaskRecorderAuthService(PSDatabaseContext db, IDateTimeProvider timeProvider,
        TaskRecordersResolver resolver,
        IConfiguration configuration, IClickhouseTransferService clickhouseTransferService)
    {
        _db = db;
        _timeProvider = timeProvider;
        _resolver = resolver;
        _configuration = configuration;
        _clickhouseTransferService = clickhouseTransferService;
    }
    
    public async Task<TaskRecorderAuthResponseModel> GenerateJwtToken(TaskRecorderAuthRequestModel authRequestModel)
    {
        var guidIdentifier = authRequestModel.GuidIdentifier;
        var secretCode = authRequestModel.SecretKey;
        // Query filters are bypassed so a soft-deleted recorder can still authenticate; it is
        // revived at the save below.
        var recorder = await _db.TaskRecorders.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.GuidIdentifier == guidIdentifier)
                       ?? throw new NotFoundException("Recorder not found");

        // If recorder does not have secret - it has never been authorized, so set them
        if (recorder.SecretCode == null)
        {
            // On first contact any secret sent by the client is ignored, and the generated one is
            // sent back in the response.
            secretCode = await GenerateRecorderSecret(guidIdentifier);
            // we need this for proper return jwt token
            recorder.SecretCode = secretCode;
        }
        else if (secretCode == null
                 || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                     Encoding.UTF8.GetBytes(secretCode),
                     Encoding.UTF8.GetBytes(recorder.SecretCode)))
        {
            // FixedTimeEquals also yields false when the UTF-8 byte lengths differ, so a shorter
            // or longer secret fails here too.
            throw new UnauthorizedAccessException("Invalid recorder secret");
        }

        // Null request fields keep the stored values; only non-null values that differ overwrite
        // them, and all changes are saved together further down.
        if ((authRequestModel.DeviceId != null) && (recorder.DeviceId != authRequestModel.DeviceId))
        {
            recorder.DeviceId = authRequestModel.DeviceId;
        }

        if ((authRequestModel.UserIdentifier != null) && (recorder.UserIdentifier != authRequestModel.UserIdentifier))
        {
            recorder.UserIdentifier = authRequestModel.UserIdentifier;
        }

        if ((authRequestModel.UserSid != null) && (recorder.UserSid != authRequestModel.UserSid))
        {
            recorder.UserSid = authRequestModel.UserSid;
        }

        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, guidIdentifier.ToString()),
            new(ClaimTypes.Role, "TaskRecorder")
        };

        var now = _timeProvider.UtcNow;
        // The SecuritySettings section must be present with a JwtSettings.Key; its UTF-8 bytes
        // become the HMAC signing key.
        var securitySettings = _configuration.GetSection("SecuritySettings").Get<SecuritySettings>();
        var key = securitySettings.JwtSettings.Key;
        var symmetricSecurityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));

        var signingCredentials = new SigningCredentials(symmetricSecurityKey, SecurityAlgorithms.HmacSha256);

        // No issuer or audience is set; a token created at 10:00 UTC on day 0 is valid until 10:00
        // UTC on day 14.
        var token = new JwtSecurityToken(
            notBefore: now,
            claims: claims,
            expires: now.AddDays(14),
            signingCredentials: signingCredentials);
        
        var encodedJwt = new JwtSecurityTokenHandler().WriteToken(token);

        // This one SaveChangesAsync persists the identifier updates together with the undeletion.
        recorder.IsDeleted = false;
        await _db.SaveChangesAsync();

        return new TaskRecorderAuthResponseModel(encodedJwt, secretCode);
    }

    public async Task<TaskRecorder> RegisterNewRecorder(string machineName,
        string? deviceId,
        RegisterTaskRecorderRequest? registrationModel)
    {
        // Look for a recorder that matches any of the supplied unique identifiers.
        IQueryable<TaskRecorder> query = _db.TaskRecorders.IgnoreQueryFilters()
            .OrderByDescending(t => t.LastSeen);

        // Builds an OR predicate at runtime over whichever identifiers were supplied, all sharing
        // this single lambda parameter.
        var parameter = Expression.Parameter(typeof(TaskRecorder), "x");
        Expression? orBody = null;

        // Null or empty values add no clause; property names must exist on TaskRecorder or
        // Expression.Property throws.
        void AddCondition(string propertyName, string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            var property = Expression.Property(parameter, propertyName);
            var constant = Expression.Constant(value);
            var equal = Expression.Equal(property, constant);
            orBody = orBody == null ? equal : Expression.OrElse(orBody, equal);
        }

        // For example, UserSid "S" and MachineName "M" give x => x.UserSid == "S" || x.MachineName
        // == "M"; the machineName and deviceId arguments play no part in matching.
        AddCondition("UserIdentifier", registrationModel?.UserIdentifier);
        AddCondition("UserSid", registrationModel?.UserSid);
        AddCondition("DeviceId", registrationModel?.DeviceId);
        AddCondition("MachineName", registrationModel?.MachineName);

        if (orBody != null)
        {
            var predicate = Expression.Lambda<Func<TaskRecorder, bool>>(orBody, parameter);
            query = query.Where(predicate);
        }
        else
        {
            // With no identifiers the query matches nothing, so a new recorder is always created.
            query = query.Where(x => false);
        }

        // Because of the LastSeen ordering, the most recently seen match wins when several rows
        // qualify.
        var existingRecorder = await query.FirstOrDefaultAsync();

        if (existingRecorder != null)
        {
            // if this is old recorder with user credentials - we need to delete password so new one will be created
            if (_resolver.ConnectedRecorders.All(r => r.Value.RecorderId != existingRecorder.Id))
            {
                // A matched recorder not currently connected through the resolver is reused;
                // dropping its secret makes the next GenerateJwtToken issue a fresh one.
                if (existingRecorder.SecretCode != null)
                {
                    existingRecorder.SecretCode = null;
                    // Here the deviceId argument is stored, whereas a new recorder takes DeviceId
                    // from the registration model.
                    existingRecorder.DeviceId = deviceId;
                    existingRecorder.UserIdentifier = registrationModel?.UserIdentifier;
                    existingRecorder.UserSid = registrationModel?.UserSid;
                    
                    _db.TaskRecorders.Update(existingRecorder);
                    await _db.SaveChangesAsync();
                }
                
                // The existing recorder is returned whether or not it had a secret.
                return existingRecorder;
            }
            
            // When the matched recorder is connected, a call without deviceId is rejected, while
            // one with deviceId falls through and creates a separate recorder.
            if (deviceId == null)
            {
                throw new ConflictException("This recorder is already registered.");
            }
        }

        // Determine the timezone to use
        string timeZone;
        if (registrationModel != null && TimeZoneInfo.TryFindSystemTimeZoneById(registrationModel.TimeZoneId, out _))
        {
            timeZone = registrationModel.TimeZoneId;
        }
        else
        {
            // Get system's local time zone ID
            string systemTimeZoneId = TimeZoneInfo.Local.Id;

            // Convert IANA ID to Windows ID
            if (TimeZoneInfo.TryConvertIanaIdToWindowsId(systemTimeZoneId, out string windowsTimeZoneId))
            {
                // TimeZoneInfo.Local.Id is an IANA name on some platforms; when it converts, the
                // Windows ID is stored, and otherwise the local ID is kept.
                timeZone = windowsTimeZoneId;
            }
            else
            {
                timeZone = systemTimeZoneId;
            }
        }

        // Create a new recorder entity
        var taskRecorder = new TaskRecorder
        {
            GuidIdentifier = Guid.NewGuid(),
            Name = machineName,
            MachineName = machineName,
            CreationTime = _timeProvider.UtcNow,
            LastSeen = _timeProvider.UtcNow,
            UpdatedAt = _timeProvider.UtcNow,
            RecorderTimeZone = timeZone,
            UserIdentifier = registrationModel?.UserIdentifier,
            UserSid = registrationModel?.UserSid,
            DeviceId = registrationModel?.DeviceId
        };

        _db.TaskRecorders.Add(taskRecorder);
        await _db.SaveChangesAsync();
        // Schedules the department transfer for five minutes later, only after the new row is
        // saved.
        await _clickhouseTransferService.ScheduleTransferRecorderDepartments(TimeSpan.FromMinutes(5));
        return taskRecorder;
    }
    
    /// <summary>
    /// Alphabet of upper- and lower-case letters and digits used for recorder secrets.
    /// </summary>
    private const string Length64String
        = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// Loads the recorder by GUID, creates a 64-character secret that no other recorder holds,
    /// saves it on that row and returns it.
    /// </summary>
    private async Task<string> GenerateRecorderSecret(Guid guidIdentifier)
    {
        var recorder = await _db.TaskRecorders.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.GuidIdentifier == guidIdentifier)
                       ?? throw new NotFoundException("Recorder not found");

        // RandomNumberGenerator.GetString picks each of the 64 characters at random from the
        // alphabet.
        var secretKey = System.Security.Cryptography.RandomNumberGenerator.GetString(
            Length64String, 64);
        
        // If the key is already in use, generate a new one recursively
        var isKeyExist = await _db.TaskRecorders.AnyAsync(t => t.SecretCode == secretKey);

        if (isKeyExist)
        {
            // The recursive call saves its own key on the same row; this frame then writes that
            // same value again.
            var newSecret = await GenerateRecorderSecret(guidIdentifier);
            secretKey = newSecret;
        }
        
        recorder.SecretCode = secretKey;
        await _db.SaveChangesAsync();

        return secretKey;
    }
}
