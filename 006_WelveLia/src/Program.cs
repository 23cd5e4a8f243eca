/*
 * Builds, configures and runs the ASP.NET Core web host for the application. Services are
 * registered first: infrastructure, validators, Mapster mapping, domain services, compression and
 * Chromium settings. The container is then built, the databases are initialized, and the request
 * pipeline is assembled. The order of the pipeline steps matters, because each middleware only
 * sees requests that earlier steps pass on. ExceptionToHttpStatus turns an unhandled exception
 * into the status code returned by the JSON error handler.
 */
using System.IO.Compression;
using System.Reflection;
using System.Runtime;
using System.Security.Claims;
using FluentValidation;
using Hangfire;
using Mapster;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.SpaServices.ReactDevelopmentServer;
using Microsoft.AspNetCore.StaticFiles;
using ModelContextProtocol.AspNetCore;
using MapsterMapper;
using Microsoft.AspNetCore.Diagnostics;
using NLog.Web;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Application.Common.Services;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Application.Identity.Roles;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Application.Validators.ProcessModeling;
using WelveLia.Common.Extensions;
using WelveLia.Configurations;
using WelveLia.Extensions;
using WelveLia.Hubs;
using WelveLia.Infrastructure;
using WelveLia.Infrastructure.Auth;
using WelveLia.Infrastructure.BackgroundJobs;
using WelveLia.Infrastructure.Cors;
using WelveLia.Infrastructure.HealthChecks;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Middleware;
using WelveLia.Infrastructure.Notification;
using WelveLia.Infrastructure.OpenApi;
using WelveLia.Mappings.Resolvers;
using WelveLia.Services;
using WelveLia.Services.Core.Audit;
using WelveLia.Services.DownloadWizard;
using WelveLia.Services.Files;
using WelveLia.Services.ImportMapFromJson;
using WelveLia.Services.Core.AccessRules;
using WelveLia.Services.DataSets.Import;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.NotationConnectionsValidator;
using WelveLia.Services.NotationConnectionsValidator;
using WelveLia.Services.NotationConnectionsValidator.NotationsRule;
using WelveLia.Services.ProcessModeling.Map.Export;
using WelveLia.Services.ProcessModeling.Map.Export.Implementations;
using WelveLia.ChromiumCore.Extensions;
using WelveLia.ChromiumCore.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using WelveLia.Mappings;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Application.Exceptions;

namespace WelveLia;

public class Program
{
	public static async Task Main(string[] args)
	{
		// The logger is created before the host builder, so a failure anywhere in startup can
		// still be logged by the catch block.
		var logger = NLog.Web.NLogBuilder.ConfigureNLog("nlog.config").GetCurrentClassLogger();
		try
		{
			logger.Debug("init main");

			var builder = WebApplication.CreateBuilder(args);

			builder.Host.UseDefaultServiceProvider(options =>
				{
					// With both flags set, Build throws at startup if any registration cannot be
					// constructed or if a singleton depends on a scoped service.
					options.ValidateScopes = true;
					options.ValidateOnBuild = true;
				}
			);

			builder.Host.AddConfigurations();

			// Removing the default providers leaves NLog as the only logging output.
			builder.Logging.ClearProviders();
			builder.Host.UseNLog();

			builder.Services.AddMvcSetup();
			builder.Services.AddHttpClient();

			builder.Services.ConfigureRequestSizeLimits();

			// IIS options are applied only on Windows, since IIS hosting exists only there.
			if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
			{
				builder.Services.ConfigureIisOptions();
			}

			builder.Services.Configure<CookiePolicyOptions>(options =>
			   {
				   // Consent is always required, so non-essential cookies are withheld until the
				   // user accepts them; every cookie is forced to Secure and HttpOnly.
				   options.CheckConsentNeeded = context => true;
				   options.MinimumSameSitePolicy = SameSiteMode.Lax;
				   options.Secure = CookieSecurePolicy.Always;
				   options.HttpOnly = Microsoft.AspNetCore.CookiePolicy.HttpOnlyPolicy.Always;
			   });

			builder.Services.AddTransient<ISerializerService, NewtonSoftService>();
			
			builder.Services.AddScoped<IValidator<ApprovalTemplateDto>, ApprovalTemplateDtoValidator>();

			await builder.Services.AddInfrastructure(
				builder.Configuration,
				builder.Environment.ContentRootPath,
				builder.Environment);

			// Регистрация MCP-сервера
			builder.Services.AddMcpServer()
				.WithHttpTransport();

			builder.Services.AddScoped<IValidator<ApprovalTemplateDto>, ApprovalTemplateDtoValidator>();
			builder.Services.AddScoped<IStageValidator, ApprovalStageDtoValidator>();
			builder.Services.AddScoped<IValidator<ApprovalStageDto>, ApprovalStageDtoValidator>();
			builder.Services.AddScoped<IValidator<ApproverDto>, ApprovalDtoValidator>();

			builder.Services.AddScoped<ILdapUserConnectorResolver, LdapUserConnectorResolver>();
			builder.Services.AddScoped<IOpenIdUserConnectorResolver, OpenIdUserConnectorResolver>();

			var mapsterConfig = TypeAdapterConfig.GlobalSettings;
			// Mapping stops after four levels of nested objects. PreserveReference makes an object
			// that appears twice in the source map to a single target instance, so cyclic graphs
			// do not recurse endlessly.
			mapsterConfig.Default.MaxDepth(4);
			mapsterConfig.Default.PreserveReference(true);
			// Picks up the mapping registrations declared in this assembly; it must run before the
			// config is registered and used.
			mapsterConfig.Scan(Assembly.GetExecutingAssembly());
			builder.Services.AddSingleton(mapsterConfig);
			// ServiceMapper is scoped so that mappings can resolve scoped services from the
			// current request.
			builder.Services.AddScoped<IMapper, ServiceMapper>();

			builder.Services.AddScoped<IRoleService, RoleService>();

			builder.Services.AddScoped<UsersService>();
			builder.Services.AddScoped<CredentialsService>();
			builder.Services.AddScoped<BusinessProcessesService>();
			builder.Services.AddScoped<INotificationService, NotificationService>();
			builder.Services.AddScoped<MapCompilationService>();
			builder.Services.AddScoped<ISearchService, SearchService>();
			builder.Services.AddScoped<IExternalLinksService, ExternalLinksService>();
			builder.Services.AddScoped<IDownloadWizardService, DownloadWizardService>();
			builder.Services.AddScoped<IFilesWithCacheService, FilesWithCacheService>();
			builder.Services.AddScoped<IImportMapFromJsonService, ImportMapFromJsonService>();
			builder.Services.AddScoped<IDataSetImportService, DataSetImportService>();
			builder.Services.AddScoped<INotationValidatorFactory, NotationValidatorFactory>();
			// Consumers must ask for the key "archimate" to get this validator; an unkeyed request
			// for INotationValidator does not resolve it.
			builder.Services.AddKeyedScoped<INotationValidator, ArchiMateNotationValidator>("archimate");
			builder.Services.AddSingleton<NotationsRuleService>();
			builder.Services.AddScoped<DataSetsService>();
			builder.Services.AddScoped<FilesService>();

			builder.Services.AddScoped<IndexesDatabaseService>();
			builder.Services.AddScoped<IPmmExportNotificationPublisher, PmmExportNotificationPublisher>();

			builder.Services.AddChromiumCore();
			builder.Services.AddSpaStaticFiles(configuration => { configuration.RootPath = "react-frontend/build"; });

			builder.Services.AddSingleton<TokenLifetimeService>();
			builder.Services.AddSingleton<CompetitiveLicenseService>();

			builder.Services.AddResponseCompression(options =>
			{
				options.EnableForHttps = true;
				options.Providers.Add<GzipCompressionProvider>();
			});
			builder.Services.Configure<GzipCompressionProviderOptions>(options =>
				{
					// SmallestSize gives the best ratio at the highest CPU cost per response.
					options.Level = CompressionLevel.SmallestSize;
				});

			builder.Services.Configure<ChromiumSettings>(
				builder.Configuration.GetSection("Chromium")
			);
			

			var app = builder.Build();

			// Databases are initialized after Build but before the server starts listening, so no
			// request can reach an uninitialized store.
			await Infrastructure.Startup.InitializeDatabasesAsync(app.Services);

			await Infrastructure.Startup.LogVersion(app);

			// Placed first so that every later middleware's response body can be compressed.
			app.UseResponseCompression();

			app.UseOpenApiDocumentation(builder.Configuration);

			app.UseCorsPolicy();

			if (app.Environment.IsDevelopment())
			{
				app.UseDeveloperExceptionPage().UseCorsPolicy();
			}
			else
			{
				app.UseHsts();
			}

			// The handler always replies with JSON containing the exception message and the
			// current trace id; the status comes from ExceptionToHttpStatus.
			app.UseExceptionHandler((exceptionHandlerApp) =>
				{
					exceptionHandlerApp.Run(async context =>
					{
						var ex = context.Features.Get<IExceptionHandlerPathFeature>();
						context.Response.ContentType = "application/json";
						context.Response.StatusCode = ExceptionToHttpStatus(ex?.Error);
						await context.Response.WriteAsJsonAsync(new ErrorResponse("An unhandled exception has occurred while executing the request", new Dictionary<string, string>
						{
							{ "message", ex?.Error.Message! }
						}, System.Diagnostics.Activity.Current?.Id));
					});
				});

				// Uses the localization options configured in the container, so request culture
				// follows those settings.
				var requestLocalizationOptions = app.Services.GetService<Microsoft.Extensions.Options.IOptions<RequestLocalizationOptions>>();
				app.UseRequestLocalization(requestLocalizationOptions.Value)
					.UseHttpsRedirection();

				// Hangfire setup is awaited before the dashboard is mapped at /hangfire.
				await app.UseHangfire(builder.Configuration);
				app.UseHangfireDashboard("/hangfire");

			// Routing must precede authentication and authorization. UseCurrentUser comes after
			// authentication, so the user principal is already populated when it runs.
			app.UseCookiePolicy()
			   .UseRouting()
			   .UseAppMiddleware()
			   .UseAuthentication()
			   .UseAuthorization()
			   .UseCurrentUser()
			   .UseMiddleware<TokenLifetimeMiddleware>()
			   .UseEndpoints(endpoints =>
			   {
				   endpoints.MapHub<ActionHub>("/actionhub");
				   endpoints.MapHub<TaskRecorderHub>("/trhub");
				   endpoints.MapHub<IntelligenceHub>("/hubs/intelligence");
				   endpoints.MapControllers();
				   endpoints.MapExternalApiHealthCheck();
			   });

			// The MCP endpoint rejects requests that do not pass the authorization policy.
			app.MapMcp("/mcp")
				.RequireAuthorization();

			var provider = new FileExtensionContentTypeProvider();
			// The default provider has no entry for .deb, and static files with an unknown
			// extension are not served, so without this mapping such files would not be returned.
			provider.Mappings[".deb"] = "application/x-debian-package";
			app.UseStaticFiles(new StaticFileOptions { ContentTypeProvider = provider });

			app.UseSpaStaticFiles();

			//Возвращаем 404, если запрос начинается на api
			app.Use(async (context, next) =>
			{
				// Requests under /api that matched no endpoint end here. For example, GET
				// /api/missing returns 404 instead of falling through to the SPA page with 200.
				// StartsWithSegments matches "/api" and "/api/x" but not "/apis".
				if (context.Request.Path.StartsWithSegments("/api"))
				{
					context.Response.StatusCode = StatusCodes.Status404NotFound;
					return;
				}

				await next();
			});

			// With an empty configuration, no development server is started; any remaining request
			// gets the SPA's default page from the build folder.
			app.UseSpa(_ => { });

			app.Run();
		}
		catch (Exception exception)
		{
			// The exception is logged and then rethrown, so the process still ends with the
			// failure.
			logger.Error(exception, exception.Message);
			throw;
		}
		finally
		{
			// Flushes and closes NLog targets so that buffered messages are not lost on exit.
			NLog.LogManager.Shutdown();
		}
	}

	/// <summary>
	/// A null exception, and any exception that is not a BusinessException, yields 500. Business
	/// exceptions map by type: access denial gives 403, EvvivioObjectNotFoundException gives 404,
	/// and the four branch rule exceptions give 409. Any other business exception falls to the
	/// default of 500.
	/// </summary>
	internal static int ExceptionToHttpStatus(Exception? ex)
	{
		if (ex is not BusinessException)
			return StatusCodes.Status500InternalServerError;

		switch (ex)
		{
			case Application.Exceptions.Concrete.AccessDeniedException:
				return StatusCodes.Status403Forbidden;
			case Application.Exceptions.Concrete.ObjectNotFoundExceptions.EvvivioObjectNotFoundException:
				return StatusCodes.Status404NotFound;
			case Application.Exceptions.Branch.VariantCreationNotAllowedException:
				return StatusCodes.Status409Conflict;
			case Application.Exceptions.Branch.AgreementRequiredException:
				return StatusCodes.Status409Conflict;
			case Application.Exceptions.Branch.BranchNotEditableException:
				return StatusCodes.Status409Conflict;
			case Application.Exceptions.Branch.DraftDiscardNotAllowedException:
				return StatusCodes.Status409Conflict;
			default:
				return StatusCodes.Status500InternalServerError;
		}
	}
}
