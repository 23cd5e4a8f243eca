/*
 * Catches exceptions thrown further down the pipeline and turns them into a JSON ErrorResult whose
 * status code is chosen by exception type. Each handled exception gets a fresh error id, which is
 * pushed into the NLog scope together with the user id and stack trace. The same id is logged and
 * returned to the client, so the response can be matched to the log entry. Postgres errors are
 * mapped by SQL state to localized messages and status codes. An OperationCanceledException on a
 * client-aborted request is not caught at all.
 */
using System.Collections.Generic;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Exceptions.Branch;
using WelveLia.Application.Exceptions.Concrete;
using WelveLia.Application.Exceptions.Concrete.ObjectNotFoundExceptions;
using WelveLia.Domain.ProcessModeling.Exceptions;
using Npgsql;
using NLog;
using WelveLia.AI.Services.Graph;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.TaskMining.Orchestration;

namespace WelveLia.Infrastructure.Middleware;

/// <summary>
/// As an IMiddleware it is resolved from the container for each request rather than built once by
/// the pipeline, which is why Startup registers it as scoped.
/// </summary>
public class ExceptionMiddleware : IMiddleware
{
    // Exceptions that can be silently swallowed (not handled) when caused by client cancellation
    private static readonly List<Type> EXCEPTION_TYPES_TO_SKIP = new()
    {
        typeof(OperationCanceledException)
    };

    private readonly ICurrentUser _currentUser;
    private readonly ISerializerService _jsonSerializer;
    private readonly ILogger<ExceptionMiddleware> _logger;
    /// <summary>
    /// Localizer for user-facing error text and the support message; it is passed into the static
    /// helpers that need it.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _t;

    public ExceptionMiddleware(
        ISerializerService jsonSerializer, ICurrentUser currentUser,
        IStringLocalizer<SharedResource> localizer, ILoggerFactory factory)
    {
        _jsonSerializer = jsonSerializer;
        _currentUser = currentUser;
        _logger = factory.CreateLogger<ExceptionMiddleware>();
        _t = localizer;
    }

    /// <summary>
    /// Decides whether the current exception is expected enough that the middleware should handle it.
    /// A silent skip is only allowed when the request was explicitly cancelled by the client. Any other
    /// OperationCanceledException is an unexpected boundary cancellation and must stay visible.
    /// </summary>
    private static bool IsHandled(HttpContext context, Exception exception)
    {
        // IsInstanceOfType also matches subclasses, so TaskCanceledException, which derives from
        // OperationCanceledException, counts as a type to skip.
        var isToSkip = EXCEPTION_TYPES_TO_SKIP.Exists(type => type.IsInstanceOfType(exception));
        // Outcomes: any non-skip type returns true. A skip type on an aborted request returns
        // false, so it propagates uncaught. A skip type when the client did not abort returns
        // true, and it falls through GetStatusCode to 500.
        return !isToSkip || !context.RequestAborted.IsCancellationRequested;
    }

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        try
        {
            // When the filter returns false the catch block is never entered and the exception
            // continues to outer middleware unchanged.
            await next(context);
        }
        catch (Exception exception) when (IsHandled(context, exception))
        {

            var currentUserId = _currentUser.GetUserId();
            // Guid.Empty is treated as "no signed-in user", so no UserId property is pushed for
            // anonymous requests.
            if (currentUserId != Guid.Empty)
            {
                ScopeContext.PushProperty("UserId", currentUserId);
            }

            // A fresh id per failure; the same string ends up in the log entry,
            // ErrorResult.ErrorId and the localized SupportMessage.
            var errorId = Guid.NewGuid().ToString();
            ScopeContext.PushProperty("ErrorId", errorId);
            ScopeContext.PushProperty("StackTrace", exception.StackTrace);
            // The result is built before logging so the logged status code is the one sent to the
            // client.
            var errorResult = BuildErrorResult(exception, errorId);
            LogError(exception, errorId, errorResult.StatusCode);

            var response = context.Response;
            // Once headers are sent the status and headers can no longer change. The error is
            // already logged, and returning here ends the request without rethrowing.
            if (response.HasStarted)
            {
                _logger.LogWarning("Can't write error response. Response has already started.");
                return;
            }

            // Extra headers are appended before WriteAsync because headers become read-only once
            // the body starts.
            AppendResponseHeader(exception, response);
            response.ContentType = "application/json";
            response.StatusCode = errorResult.StatusCode;

            await response.WriteAsync(_jsonSerializer.Serialize(errorResult));
        }
    }

    /// <summary>
    /// Source is the full name of the type declaring the throwing method, or null when there is no
    /// TargetSite. The support message is a localized format string with errorId filling {0}.
    /// </summary>
    private ErrorResult BuildErrorResult(Exception exception, string errorId)
    {
        var statusCode = GetStatusCode(exception);
        return new ErrorResult
        {
            Messages = GetExceptionMessages(exception),
            Source = exception.TargetSite?.DeclaringType?.FullName,
            Exception = GetExceptionTitle(exception),
            ErrorId = errorId,
            Error = GetErrorMessage(exception, _t),
            SupportMessage = _t["Provide the ErrorId {0} to the support team for further analysis.", errorId],
            StatusCode = statusCode
        };
    }

    private void LogError(Exception exception, string errorId, int statusCode)
    {
        _logger.LogError(exception, "\nERROR ID: {errorId}\nERROR MESSAGE: {message}\nSTATUS CODE: {statusCode}\n",
            errorId, exception.Message, statusCode);
    }

    /// <summary>
    /// PostgresException derives from NpgsqlException, so it takes the second arm. A
    /// CustomException supplies its own message list, and anything else yields a one-item list with
    /// its Message.
    /// </summary>
    private static List<string> GetExceptionMessages(Exception exception) =>
        exception switch
        {
            CustomException ce     => ce.ErrorMessages,
            NpgsqlException ne     => HandlePostgresExceptionMessages(ne),
            _                      => new List<string> { exception.Message }
        };

    private static List<string> HandlePostgresExceptionMessages(NpgsqlException ex)
    {
        var details = new List<string> { ex.Message };
        // Only a PostgresException carries SqlState, constraint and table. A plain NpgsqlException
        // such as a connection failure contributes just its message. A unique violation with a
        // named constraint and table yields four entries: message, SQL State, Constraint and
        // Table.
        if (ex is PostgresException pgEx)
        {
            details.Add($"SQL State: {pgEx.SqlState}");
            if (!string.IsNullOrEmpty(pgEx.ConstraintName)) details.Add($"Constraint: {pgEx.ConstraintName}");
            if (!string.IsNullOrEmpty(pgEx.TableName))      details.Add($"Table: {pgEx.TableName}");
        }
        return details;
    }

    /// <summary>
    /// The indexer returns a LocalizedString, which converts implicitly to string here. An
    /// AccessValidationException with an empty CustomMessage gets the localized "AccessDenied"
    /// text.
    /// </summary>
    private static string GetErrorMessage(Exception exception, IStringLocalizer<SharedResource> t) =>
        exception switch
        {
            PostgresException ex            => HandlePostgresError(ex, t),
            AccessValidationException ex    => string.IsNullOrEmpty(ex.CustomMessage)
                                                   ? t["AccessDenied"]
                                                   : ex.CustomMessage,
            _                               => exception.Message
        };

    /// <summary>
    /// The codes are standard PostgreSQL SQLSTATEs: unique, foreign key and not-null violations,
    /// invalid text representation and syntax error. Missing table, column or hint values are
    /// formatted as "unknown", and any other state gets the generic database message.
    /// </summary>
    private static string HandlePostgresError(PostgresException ex, IStringLocalizer<SharedResource> t) =>
        ex.SqlState switch
        {
            "23505" => ResolveUniqueViolationMessage(ex, t),
            "23503" => t["ForeignKeyViolation", ex.TableName ?? "unknown"],
            "23502" => t["NotNullConstraintViolation", ex.ColumnName ?? "unknown"],
            "22P02" => t["InvalidTextRepresentation", ex.ColumnName ?? "unknown"],
            "42601" => t["SyntaxErrorInSQL", ex.Hint ?? "unknown"],
            _       => t["DatabaseErrorOccurred"]
        };

    /// <summary>
    /// Looks up a localized message for the violated constraint via the IStringLocalizer indexer and
    /// falls back to the generic unique violation message when no resource exists for it.
    /// </summary>
    private static string ResolveUniqueViolationMessage(PostgresException ex, IStringLocalizer<SharedResource> t)
    {
        // The constraint name itself serves as the resource key, so adding a resource named after
        // a constraint customizes its message. A null or empty name skips the lookup and the
        // fallback formats "unknown".
        var constraintKey = ex.ConstraintName;
        if (!string.IsNullOrEmpty(constraintKey))
        {
            var localized = t[constraintKey];
            if (!localized.ResourceNotFound)
            {
                return localized.Value;
            }
        }
        return t["UniqueConstraintViolation", ex.ConstraintName ?? "unknown"];
    }

    /// <summary>
    /// Unlisted exception types reuse their Message, so for them the title and the message text are
    /// the same.
    /// </summary>
    private static string GetExceptionTitle(Exception exception) =>
        exception switch
        {
            AccessValidationException     => "Access validation failure",
            BusinessValidationException   => "Business validation failure",
            BranchNotFoundException       => "Branch not found",
            AggregateConcurrencyException => "Concurrency conflict",
            CanvasLoadTimeoutException   => "Service temporarily unavailable",
            OcelStoreUnavailableException => "Event store unavailable",
            PostgresException             => "PostgreSQL error",
            _                             => exception.Message
        };

    /// <summary>
    /// Arms are tried top to bottom and the first match wins, so subclasses take the code of the
    /// earliest arm they match. ObjectDisposedException derives from InvalidOperationException and
    /// so maps to 409. PlatformNotSupportedException maps to 501 through NotSupportedException. A
    /// CustomException matching none of the earlier arms uses its own StatusCode, and everything
    /// else is 500.
    /// </summary>
    private static int GetStatusCode(Exception exception) =>
        exception switch
        {
            BusinessValidationException                => StatusCodes.Status422UnprocessableEntity,

            FluentValidation.ValidationException       => StatusCodes.Status400BadRequest,
            System.ComponentModel.DataAnnotations
                      .ValidationException              => StatusCodes.Status400BadRequest,
            BadRequestException                        => StatusCodes.Status400BadRequest,
            LimitException                             => StatusCodes.Status413PayloadTooLarge,
            UnsupportedMediaException                  => StatusCodes.Status415UnsupportedMediaType,


            NotFoundException or
            KeyNotFoundException or
            BranchNotFoundException or
            EvvivioObjectNotFoundException or
            UserNotFoundException                      => StatusCodes.Status404NotFound,


            AccessValidationException                  => StatusCodes.Status403Forbidden,


            CanvasLoadTimeoutException                => StatusCodes.Status503ServiceUnavailable,
            OcelStoreUnavailableException             => StatusCodes.Status503ServiceUnavailable,


            NotSupportedException                      => StatusCodes.Status501NotImplemented,


            ArgumentNullException or ArgumentException => StatusCodes.Status400BadRequest,

            PostgresException ex                       => GetPostgresStatusCode(ex),


            AggregateConcurrencyException or
            InvalidOperationException or
            AgreementRequiredException or
            DraftDiscardNotAllowedException or
            EpochReadOnlyException
                                                          => StatusCodes.Status409Conflict,


            RefreshTokenIsBlockedException or
            InvalidRefreshTokenException                  => StatusCodes.Status401Unauthorized,

            UserInactiveException or
            UserNotHaveLicenseException                   => StatusCodes.Status403Forbidden,


            CustomException ce                             => (int)ce.StatusCode,


            _                                              => StatusCodes.Status500InternalServerError
        };

    /// <summary>
    /// A unique violation becomes 409 and the four input-related states become 400; any other SQL
    /// state is treated as a server error.
    /// </summary>
    private static int GetPostgresStatusCode(PostgresException ex) =>
        ex.SqlState switch
        {
            "23505" => StatusCodes.Status409Conflict,
            "23503" or "23502" or "22P02" or "42601" => StatusCodes.Status400BadRequest,
            _ => StatusCodes.Status500InternalServerError
        };

    /// <summary>
    /// Adds response headers that depend on the exception type; it must run before the body is
    /// written.
    /// </summary>
    private static void AppendResponseHeader(Exception exception, HttpResponse response)
    {
        // Seconds before the client may retry a 503
        if (exception is CanvasLoadTimeoutException timeoutEx)
        {
            response.Headers.RetryAfter = timeoutEx.TimeoutSeconds.ToString();
            return;
        }

        // Exceptions other than CustomException, apart from the timeout handled above, get no
        // extra headers.
        if (exception is not CustomException customException) return;

        // For a NegotiateException it sends the Negotiate challenge and disables caching.
        if (customException is NegotiateException)
        {
            response.Headers.Append(HeaderNames.CacheControl, "no-cache");
            response.Headers.Append(HeaderNames.WWWAuthenticate, "Negotiate");
        }
    }
}
