using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Npgsql;
using WelveLia.Application.Common.Services;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Exceptions.Branch;
using WelveLia.Application.Exceptions.Concrete;
using WelveLia.Application.Exceptions.Concrete.ObjectNotFoundExceptions;
using WelveLia.Infrastructure.Auth;
using WelveLia.Infrastructure.Middleware;
using WelveLia.Resources;
using Xunit;

namespace WelveLia.Tests.Server;

public class ExceptionMiddlewareTests
{
    private static ExceptionMiddleware Middleware()
    {
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        var localizer = new ServiceCollection().AddLogging().AddLocalization(o => o.ResourcesPath = "Resources")
            .BuildServiceProvider().GetRequiredService<IStringLocalizer<SharedResource>>();
        var user = new CurrentUser();
        user.SetCurrentUser(new ClaimsPrincipal(new ClaimsIdentity()));
        return new ExceptionMiddleware(new NewtonSoftService(), user, localizer, NullLoggerFactory.Instance);
    }

    private static async Task<(HttpContext, JObject)> Throw(Exception exception, CancellationToken aborted = default)
    {
        var context = new DefaultHttpContext { RequestAborted = aborted };
        context.Response.Body = new MemoryStream();
        await Middleware().InvokeAsync(context, _ => throw exception);
        context.Response.Body.Position = 0;
        return (context, JObject.Parse(await new StreamReader(context.Response.Body).ReadToEndAsync()));
    }

    public static TheoryData<Exception, int> Cases => new()
    {
        { new BusinessValidationException("rule"), 422 },
        { new FluentValidation.ValidationException("bad"), 400 },
        { new ArgumentOutOfRangeException("x"), 400 },
        { new LimitException("big"), 413 },
        { new UnsupportedMediaException("type"), 415 },
        { new NotFoundException("gone"), 404 },
        { new RegulationTemplateNotFoundException(Guid.Empty), 404 },
        { new AccessValidationException("no"), 403 },
        { new UserInactiveException("bob", "1"), 403 },
        { new RefreshTokenIsBlockedException(), 401 },
        { new NotSupportedException(), 501 },
        { new ObjectDisposedException("x"), 409 },
        { new AgreementRequiredException(), 409 },
        { new PostgresException("dup", "ERROR", "ERROR", "23505"), 409 },
        { new PostgresException("fk", "ERROR", "ERROR", "23503"), 400 },
        { new PostgresException("io", "ERROR", "ERROR", "58030"), 500 },
        { new Exception("boom"), 500 },
    };

    [Theory, MemberData(nameof(Cases))]
    public async Task EachExceptionGetsItsStatusInTheResponseAndTheBody(Exception exception, int status)
    {
        var (context, body) = await Throw(exception);

        Assert.Equal(status, context.Response.StatusCode);
        Assert.Equal("application/json", context.Response.ContentType);
        Assert.Equal(status, (int)body["statusCode"]!);
        Assert.True(Guid.TryParse((string?)body["errorId"], out _));
    }

    [Fact]
    public async Task CancellationByTheClientIsNotAnswered()
    {
        var cancelled = new CancellationToken(true);

        await Assert.ThrowsAsync<OperationCanceledException>(() => Throw(new OperationCanceledException(), cancelled));
        // Without a client cancellation the same exception is answered with 500.
        Assert.Equal(500, (await Throw(new OperationCanceledException())).Item1.Response.StatusCode);
    }

    public static TheoryData<Exception?, int> ProgramCases => new()
    {
        { new AccessDeniedException(), 403 },
        { new RegulationTemplateNotFoundException(Guid.Empty), 404 },
        { new VariantCreationNotAllowedException(), 409 },
        { new AgreementRequiredException(), 409 },
        { new UserInactiveException("bob", "1"), 500 },
        { new NotFoundException("gone"), 500 },
        { null, 500 },
    };

    [Theory, MemberData(nameof(ProgramCases))]
    public void TheUnhandledExceptionPageGivesOnlyTheListedBusinessExceptionsTheirStatus(Exception? exception, int status) =>
        Assert.Equal(status, Program.ExceptionToHttpStatus(exception));
}
