/*
 * ASP.NET Core middleware that writes an ApiAuditRecord for API calls. It handles requests whose
 * path contains "api/", that carry no Referer header, and that are not the health endpoint. For
 * these it works out the caller from a bearer token or a personal access token header. It then
 * swaps the response stream for a memory buffer, reads the request body unless the request is
 * multipart, runs the rest of the pipeline, and copies the buffered response back. It fills the
 * record with timing, user, action, parameters with password fields masked, and result, and saves
 * it before rethrowing any pipeline exception. All other requests go straight to the next
 * delegate.
 */
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.TaskRecorder;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.InputModels;
using WelveLia.SerializationTypes;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services.Interfaces.Core.Identity;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System.Runtime.ExceptionServices;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace WelveLia.Infrastructure.Middleware;

public partial class AuditApiMiddleware
{
    private readonly RequestDelegate _next;
    /// <summary>
    /// Path fragments for which a POST is logged as Execute instead of Create. They are matched by
    /// substring against the request path, so "datasource-check" also matches
    /// "/api/v0/datasource-checktables".
    /// </summary>
    private readonly List<Url> _getUrl;

    /// <summary>
    /// Case-insensitive property matching lets camelCase request bodies bind to the DTO properties.
    /// One static instance is shared by all calls.
    /// </summary>
    private static readonly JsonSerializerOptions _deserializeOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public AuditApiMiddleware(RequestDelegate next)
    {
        _next = next;

        _getUrl = new List<Url>
        {
            new Url("audit-records", "POST"),
            new Url("security-audit-records", "POST"),
            new Url("event-audit-records", "POST"),
            new Url("api-calls-audit-records", "POST"),
            new Url("datasets", "POST"),
            new Url("dashboard-item-data-load", "POST"),
            new Url("filter-options", "POST"),
            new Url("datasources", "POST"),
            new Url("datasource-checktables", "POST"),
            new Url("datasource-check", "POST"),
            new Url("datasource-check-dwh", "POST"),
            new Url("get-access-modifiers", "POST"),
            new Url("etl-set-check-transformations", "POST"),
            new Url("filter-options-etl", "POST"),
            new Url("etl-transfer-start", "POST"),
            new Url("rules", "POST"),
            new Url("users", "POST")
        };
    }

    /// <summary>
    /// The result is not checked for null. A JSON literal null yields null, and malformed text
    /// throws JsonException.
    /// </summary>
    private static T Deserialize<T>(string json)
    {
        return JsonSerializer.Deserialize<T>(json, _deserializeOptions)!;
    }

    private class CheckTablesBody
    {
        [JsonPropertyName("datasource_type_id")]
        public int DataSourceTypeId { get; set; }

        [JsonPropertyName("datasource_id")]
        public int DataSourceId { get; set; }

        [JsonPropertyName("params")]
        public Dictionary<string, string>? Params { get; set; }
    }

    /// <summary>
    /// multipart-запросы (например, загрузка CSV набора данных) целиком буферизовать и читать как
    /// строку опасно: буфер раздутый файл может заполнить temp-каталог и вызвать DoS. Для таких
    /// запросов аудит KeckObject по ним недоступен (body тела не читается и логируется просто факт
    /// запроса), что безопаснее, чем потенциально неограниченное буферирование.
    /// </summary>
    private static bool IsMultipartRequest(HttpRequest request)
    {
        return request.ContentType?.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) ?? false;
    }

    /// <summary>
    /// Scoped services such as the database contexts are injected per request here rather than in
    /// the constructor, because conventional middleware is constructed once.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, PSDatabaseContext dbContext, AuditDbContext auditDbContext,
         IUsersService usersService, IDateTimeProvider timeProvider, ILogger<AuditApiMiddleware> logger,
         IPersonalAccessTokenProvider patProvider)
    {
        if (context.Request.Path.Value.Contains("api/") && !context.Request.Headers.ContainsKey("Referer")
            && !context.Request.Path.StartsWithSegments("/api/external/v1/health")) //запросы с Вэб клиента не логгируем
        {
            var userName = "Unauthorized";
            string? userId = null;
            if (context.Request.Headers.TryGetValue("Authorization", out var tokenHeader))
            {
                // Only the "Bearer " prefix is removed. If no stored token or user is found,
                // userName stays "Unauthorized".
                var token = tokenHeader.ToString().Replace("Bearer ", "");
                userId = await GetUserIdByTokenAsync(token, dbContext);
                var user = await usersService.GetUserByIdAsync(userId);
                if (user != null)
                    userName = user.UserName;
            }

            //персональный токен доступа передаётся не как Bearer, а в своём заголовке
            if (context.Request.Headers.TryGetValue("Personal-Access-Token", out var patHeader)
                && PersonalAccessTokenFormat.IsWellFormed(patHeader!))
            {
                try
                {
                    // A valid personal access token overwrites any user found from the
                    // Authorization header. A missing Name claim falls back to "Unauthorized".
                    // Only the two caught exception types are swallowed; any other exception
                    // propagates out of InvokeAsync.
                    var claims = await patProvider.GetTokenClaims(patHeader!, context.RequestAborted);
                    var identity = new System.Security.Claims.ClaimsIdentity(claims);
                    userId = identity.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                    userName = identity.FindFirst(ClaimTypes.Name)?.Value ?? "Unauthorized";
                }
                catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                        || ex is WelveLia.Services.Core.AccessRules.CredentialStoreUnavailableException)
                {
                    logger.LogError(ex, "Не удалось определить пользователя по токену доступа для аудита запроса");
                }
            }

            // The original response stream is kept so it can be restored after downstream
            // components have written into the buffer.
            var responseBodyOuter = context.Response.Body;
            string? responseBody = null;
            var apiCallRecord = new ApiAuditRecord();

            #region KeckObject

            // With a route id the last segment is dropped, e.g. "/api/v0/users/42" becomes
            // "/api/v0/users". The full path stays in operationObject for the later switch and
            // result checks.
            var operationObject = context.Request.Path.Value;
            if (context.Request.RouteValues["id"] != null)
                apiCallRecord.OperationObject = operationObject!.Remove(operationObject!.LastIndexOf('/'));
            else apiCallRecord.OperationObject = operationObject;

            #endregion

            // Timing starts before the body is read, so ResponseTime includes reading the request
            // body as well as the downstream pipeline.
            var startTime = timeProvider.UtcNow;
            string? requestBodyForCapture = null;
            ExceptionDispatchInfo? failure = null;
            try
            {
                // Downstream writes land in this buffer, so the response body can be read for
                // error messages before it is forwarded.
                await using (var responseBodyBuffer = new MemoryStream())
                {
                    context.Response.Body = responseBodyBuffer;

                    if (IsMultipartRequest(context.Request))
                    {
                        // multipart-запросы (загрузка CSV и т.п.) не буферизуются и не читаются целиком -
                        // body тела будет пустым, в лог пишется только факт запроса (см. IsMultipartRequest).
                    }
                    else
                    {
                        // Buffering makes the request body seekable. Resetting Position to 0
                        // afterwards lets model binding downstream read the whole body again;
                        // without the reset it would see an empty stream.
                        context.Request.EnableBuffering();

                        // The reader is not disposed, because disposing it would also close the
                        // request stream.
                        var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                        requestBodyForCapture = body;
                        context.Request.Body.Position = 0;
                    }

                    await _next(context);

                    // The buffer is rewound before reading, since downstream writes leave the
                    // position at the end.
                    responseBodyBuffer.Seek(0, SeekOrigin.Begin);
                    responseBody = await new StreamReader(responseBodyBuffer).ReadToEndAsync();
                    responseBodyBuffer.Seek(0, SeekOrigin.Begin);

                    // The client stream is restored before copying, so the bytes are written to
                    // the real connection rather than back into the buffer.
                    context.Response.Body = responseBodyOuter;

                    // Bodies are never written for 204 or 304, which by HTTP carry no content, nor
                    // when the buffer is empty.
                    if (context.Response.StatusCode != StatusCodes.Status204NoContent
                        && context.Response.StatusCode != StatusCodes.Status304NotModified
                        && responseBodyBuffer.Length > 0)
                        await context.Response.Body.WriteAsync(responseBodyBuffer.ToArray());
                }
            }
            catch (Exception exception)
            {
                // Capturing keeps the original stack trace, so the exception can be rethrown after
                // the audit record is saved.
                apiCallRecord.Message = exception.Message;
                failure = ExceptionDispatchInfo.Capture(exception);
            }
            finally
            {
                // Covers an exception thrown before the stream was restored inside the try block.
                if (context.Response.Body != responseBodyOuter)
                    context.Response.Body = responseBodyOuter;
            }

            var endTime = timeProvider.UtcNow;
            var diff = endTime - startTime;

            apiCallRecord.ActionTime = startTime;
            apiCallRecord.UserId = userId;
            apiCallRecord.UserName = userName;
            // Without a route id, the value of the first query key containing "Id" is used. The
            // match is case-sensitive, so "datasetId" matches but "id" does not; with no match the
            // value is null.
            apiCallRecord.OperationObjectId = context.Request.RouteValues["id"] != null
                ? context.Request.RouteValues["id"].ToString()
                : context.Request.Query.FirstOrDefault(f => f.Key.Contains("Id")).Value;
            apiCallRecord.OperationObjectParams = context.Request.QueryString.ToString();
            // The lowercased path drives the switch and the password regexes, so "/api/v0/Users"
            // is handled like "/api/v0/users".
            var path = operationObject == null ? string.Empty : operationObject.ToLower();

            switch (context.Request.Method)
            {
                case "GET":
                    apiCallRecord.Action = LoggableAction.Execute;
                    break;
                case "POST":
                    // For example, a POST to "/api/v0/datasets" is Execute and a POST to
                    // "/api/v0/reports" is Create. Methods not listed in this switch leave Action
                    // at its default.
                    apiCallRecord.Action = _getUrl.Any(f => context.Request.Path.Value.Contains(f.Path))
                        ? LoggableAction.Execute
                        : LoggableAction.Create;
                    break;
                case "PUT":
                    apiCallRecord.Action = LoggableAction.Update;
                    // A PUT logs the raw request body in place of the query string; for multipart
                    // requests this is null.
                    apiCallRecord.OperationObjectParams = requestBodyForCapture;

                    // For example, "/api/v0/users/abc/password" matches. Only the three password
                    // fields are masked; the other DTO fields are logged as sent.
                    if (PasswordChangePath().IsMatch(path) || SelfPasswordChangePath().IsMatch(path))
                    {
                        var dto = Deserialize<UserPasswordChangeDto>(requestBodyForCapture!) with
                        {
                            CurrentPassword = "(encrypted)",
                            Password = "(encrypted)",
                            PasswordConfirm = "(encrypted)"
                        };

                        apiCallRecord.OperationObjectParams = JsonSerializer.Serialize(dto);
                    }

                    break;
                case "DELETE":
                    apiCallRecord.Action = LoggableAction.Delete;
                    break;
            }

            if (context.Request.Method == "POST")
            {
                // A POST with uploaded files keeps the query string as its parameters.
                if (context.Request.HasFormContentType && context.Request.Form?.Files?.Count > 0)
                {
                }
                else switch (path)
                    {
                        // The login body is logged with its password masked.
                        case "/api/v0/auth/token":
                            {
                                var login = Deserialize<LoginViewModel>(requestBodyForCapture!);
                                login.Password = "(encrypted)";
                                apiCallRecord.OperationObjectParams = JsonSerializer.Serialize(login);
                            }
                            break;
                        case "/api/v0/users":
                            {
                                var createModel = Deserialize<UserCreateDto>(requestBodyForCapture!);
                                createModel = createModel with
                                {
                                    Password = "(encrypted)",
                                    PasswordConfirm = "(encrypted)"
                                };
                                apiCallRecord.OperationObjectParams = JsonSerializer.Serialize(createModel);
                            }
                            break;
                        case "/api/v1/task-recorder-agent/authorize":
                            {
                                var agentModel = Deserialize<TaskRecorderAuthRequestModel>(requestBodyForCapture!);
                                agentModel.SecretKey = "(encrypted)";
                                apiCallRecord.OperationObjectParams = JsonSerializer.Serialize(agentModel);
                            }
                            break;
                        // Each setting whose Type is "password", in every group, has its Value
                        // masked before the dictionary is logged.
                        case var p when p.Equals("/api/v0/settings/save", StringComparison.OrdinalIgnoreCase):
                            {
                                var settings = Deserialize<Dictionary<string, Settings>>(requestBodyForCapture!);
                                foreach (var key in settings.Keys)
                                {
                                    foreach (var keySettings in settings[key].Setting.Keys)
                                    {
                                        if (settings[key].Setting[keySettings].Type == "password")
                                        {
                                            settings[key].Setting[keySettings].Value = "(encrypted)";
                                        }
                                    }
                                }
                                apiCallRecord.OperationObjectParams = JsonSerializer.Serialize(settings);
                            }
                            break;
                        default:

                            // The screenshot upload path is compared with the original-case path.
                            // For it the query string is kept instead of the body; all other POSTs
                            // log the raw body.
                            if (operationObject!.Equals("/api/v0/tr/UploadTaskRecordScreenshots")) break;
                            apiCallRecord.OperationObjectParams = requestBodyForCapture;
                            break;
                    }
            }

            // Success requires no exception, a status of 200 or 201, and an unchanged request path
            // after the pipeline ran. A 204, for example, is recorded as Failed.
            apiCallRecord.OperationResult = failure is null && (context.Response.StatusCode == StatusCodes.Status200OK
                                             || context.Response.StatusCode == StatusCodes.Status201Created)
                                            && operationObject!.Equals(context.Request.Path.Value)
                ? "Success"
                : "Failed";

            if (apiCallRecord.OperationResult == "Failed")
            {
                // If an exception occurred, responseBody is null, so the exception message set
                // earlier is kept. Bodies that are not JSON in ErrorResponse form leave Message
                // unchanged.
                if (context.Response.StatusCode == StatusCodes.Status401Unauthorized)
                {
                    apiCallRecord.Message = "Unauthorized";
                }
                else if (!string.IsNullOrEmpty(responseBody))
                {
                    try
                    {
                        var errorResp = Deserialize<ErrorResponse>(responseBody);
                        if (errorResp != null)
                            apiCallRecord.Message = errorResp.Message;
                    }
                    catch (JsonException) { }
                }
            }

            apiCallRecord.ResponseTime = diff;

            // Saving happens before the rethrow, so calls that threw are recorded too.
            await auditDbContext.AddAsync(apiCallRecord);
            await auditDbContext.SaveChangesAsync();
            failure?.Throw();
        }
        else
        {
            await _next(context);
        }
    }

    /// <summary>
    /// Matches a password change for a user given by id, e.g. "/api/v0/users/abc/password".
    /// </summary>
    [GeneratedRegex(@"^/api/v0/users/[^/]+/password$")]
    private static partial Regex PasswordChangePath();

    /// <summary>
    /// Matches the caller changing their own password.
    /// </summary>
    [GeneratedRegex(@"^/api/v0/auth/password$")]
    private static partial Regex SelfPasswordChangePath();

    /// <summary>
    /// Returns the UserId of the first stored token whose AccessToken occurs inside the given
    /// string. Any exception, including the one raised when no row matches, yields null.
    /// </summary>
    private async Task<string> GetUserIdByTokenAsync(string token, PSDatabaseContext _db)
    {
        string userId = null;
        try
        {
            var userToken = await _db.UserTokens.FirstOrDefaultAsync(f => token.Contains(f.AccessToken));
            userId = userToken.UserId;
        }
        catch (Exception) { }
        return userId;
    }

    /// <summary>
    /// A pair of path fragment and HTTP method. The shown code reads only Path.
    /// </summary>
    private struct Url
    {
        public Url(string path, string method)
        {
            Path = path;
            Method = method;
        }

        public string Path { get; set; }
        public string Method { get; set; }
    }
}
