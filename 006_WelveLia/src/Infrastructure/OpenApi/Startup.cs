/*
 * Registers and serves the Swagger/OpenAPI documentation, driven by the SwaggerSettings
 * configuration section. AddOpenApiDocumentation configures the generator with schema and document
 * filters, two header security schemes, the document info, XML comments and a custom schema-id
 * scheme. UseOpenApiDocumentation adds the JSON endpoint and the UI. Both methods read the same
 * section. When Enable is false the generator and middleware are skipped, but the example and
 * FluentValidation registrations are still added.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Hangfire;
using MicroElements.OpenApi.FluentValidation;
using MicroElements.Swashbuckle.FluentValidation.AspNetCore;
using Microsoft.OpenApi;
using WelveLia.Helpers;
using WelveLia.Swagger.Filters;
using Swashbuckle.AspNetCore.Filters;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.SwaggerUI;


namespace WelveLia.Infrastructure.OpenApi;

internal static class Startup
{
	internal static IServiceCollection AddOpenApiDocumentation(this IServiceCollection services, IConfiguration config)
	{
		var settings = config.GetSection(nameof(SwaggerSettings)).Get<SwaggerSettings>();
		if (settings.Enable)
		{
			services.AddSwaggerGen(options =>
			{
				options.SchemaFilter<EnumTypesSchemaFilter>();
				options.SchemaFilter<NotationSchemaFilter>();
				options.SchemaFilter<BaseMapCommandSchemaFilter>();
				options.SchemaFilter<LevelSchemaFilter>();

				options.SchemaFilter<NodeExample>();
				options.SchemaFilter<ExportMapExample>();
				options.SchemaFilter<ExportNodeExample>();
				options.SchemaFilter<ExportConnectorExample>();

				options.DocumentFilter<EnumTypesDescriptionDocumentFilter>();
				options.DocumentFilter<HealthCheckDocumentFilter>();

				options.ExampleFilters();

				// The key "Bearer" is the name the requirement below references; the scheme is
				// HTTP bearer authentication read from the Authorization header.
				options.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
				{
					Name = "Authorization",
					Description = "Введите JWT токен в формате: Bearer {ваш токен}",
					In = ParameterLocation.Header,
					Type = SecuritySchemeType.Http,
					Scheme = "Bearer",
					BearerFormat = "JWT"
				});

				options.AddSecurityRequirement(document =>
					new OpenApiSecurityRequirement
					{
						{
							new OpenApiSecuritySchemeReference("Bearer", document),
							[]
						}
					});

				// A second scheme reads an API key from the Personal-Access-Token header. Its
				// requirement is a separate entry from the Bearer one, which OpenAPI treats as an
				// alternative rather than as something needed in addition.
				options.AddSecurityDefinition("Personal Access Token", new OpenApiSecurityScheme
				{
					Name = "Personal-Access-Token",
					Description = "Введите персональный токен доступа",
					In = ParameterLocation.Header,
					Type = SecuritySchemeType.ApiKey
				});

				options.AddSecurityRequirement(document =>
					new OpenApiSecurityRequirement
					{
						{
							// Тут super важно подставлять правильный Scheme
							new OpenApiSecuritySchemeReference("Personal Access Token", document),
							[]
						}
					});

				// The document name is settings.Version, which the UI endpoint path in
				// UseOpenApiDocumentation reuses; the description embeds the application version
				// from AppHelper.GetAppVersion.
				options.SwaggerDoc(settings.Version, new OpenApiInfo
				{
					Version = settings.Version,
					Title = settings.Title,
					Description = @"Версия WelveLia: " + AppHelper.GetAppVersion() + @"

Все параметры, передаваемые методам API, проверяются на наличие и правильность значений.

Все данные, поступающие от клиентов API, валидируются, фильтруются и очищаются на стороне системы.

Данные, поступившие от клиента API, не конкатенируются и не используются в неизменном виде в SQL/NoSQL/LDAP запросах, командах на операционной системе, XML парсерах, ORM (Object Relational Mapping) или ODM (Object Document Mapper).

Ответы API содержат только те данные, которые запрошены и отображаются клиентским приложением.

Если методы могут отдавать большое количество записей, такие методы предполагают постраничную выдачу данных. Для этого в запросе можно контролировать количество записей, выдаваемых в запросе, через указание номера страницы и количества записей на страницу.

Система отвечает только на методы, описанные в настоящей документации. Никакие другие методы работать не будут.

Доступ ко всем методам WelveLia API осуществляется по токену, который можно получить методом /token (см. POST /api/v0/Token).

Полученный токен следует указывать в заголовках HTTP запросах в параметре Authorization.

        Authorization: Bearer TOKEN

Система не принимает JWT-токены, сгенерированные другими системами.

Рекомендуется взаимодействие с сервером по каналу HTTPS, в котором данные шифруются на базе SSL.

На все действия осуществляется проверка доступа пользователя, от имени которого поступает вызов API метода. В случае отсутствия необходимого доступа в ответ на вызов приходит ответ с ошибкой HTTP 403.

Методы API, отвечающие за административные действия, доступы только пользователям с ролями администратора.",
					TermsOfService = new Uri("https://vendor.example/include/licenses_detail.php"),
					Contact = new OpenApiContact
					{
						Name = "Vendor Support",
						Email = "support@vendor.example",
						Url = new Uri("https://chat.vendor.example/support")
					}
				});

				// Locate and use the xml file
				var xmlFile = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
				var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
				// Expects the XML documentation file named after the executing assembly, e.g.
				// "WelveLia.xml", in the application base directory.
				options.IncludeXmlComments(xmlPath);

				// Lets Swashbuckle annotation attributes on controllers and models add to the
				// generated document.
				options.EnableAnnotations();

				// usedNames counts how many types have claimed each base name; typeIds remembers
				// the id already given to each type, so a type keeps one id across calls.
				Dictionary<string, int> usedNames = new Dictionary<string, int>();
				Dictionary<Type, string> typeIds = new Dictionary<Type, string>();

				// The callback captures the variables usedNames and typeIds, not their current
				// dictionaries, so reassigning usedNames after this call changes which dictionary
				// the callback reads.
				options.CustomSchemaIds(type =>
				{
					// базовое имя — обобщённос (в случае дженерика)
					string baseName;
					// Generic names drop the arity suffix and list the argument names, so
					// Dictionary<string,int> becomes Dictionary<String,Int32>; nested arguments
					// lose their own arguments, so List<List<int>> becomes List<List>.
					if (type.IsGenericType)
					{
						var genericName = type.Name.Split('`')[0];
						var genericArgs = string.Join(",", type.GetGenericArguments().Select(t => t.Name.Split('`')[0]));
						baseName = $"{genericName}<{genericArgs}>";
					}
					else
					{
						baseName = type.Name;
					}

					// The lock covers both dictionaries so a lookup and its counter update happen
					// as one step.
					lock (typeIds)
					{
						if (typeIds.TryGetValue(type, out var existingId))
						{
							return existingId;
						}

						// если имени ещё не было — используем его
						if (!usedNames.TryGetValue(baseName, out var count))
						{
							usedNames[baseName] = 1;
							typeIds[type] = baseName;
							return baseName;
						}

						// иначе увеличиваем счётчик и возвращаем имя с суффиксом
						usedNames[baseName] = count + 1;
						// The first type with a base name gets it bare; later distinct types with
						// the same base name get the count appended, so three types named Result
						// get Result, Result2 and Result3.
						var schemaId = $"{baseName}{usedNames[baseName]}";
						typeIds[type] = schemaId;
						return schemaId;
					}
				});

				// IMPORTANT - reset the used names for the next use
				usedNames = new Dictionary<string, int>();

				// Reference schemas are wrapped in allOf so that a property's own description and
				// other keywords can sit beside the reference.
				options.UseAllOfToExtendReferenceSchemas();
			});
		}

		// Automatic examples generator
		services.AddSwaggerExamplesFromAssemblies(Assembly.GetEntryAssembly());

		// Add FluentValidation rules (e.g.to Swagger) from AbstractValidator<T> to Swagger.
		services.AddFluentValidationRulesToSwagger();

		return services;
	}

	internal static IApplicationBuilder UseOpenApiDocumentation(this IApplicationBuilder app, IConfiguration config)
	{
		var settings = config.GetSection(nameof(SwaggerSettings)).Get<SwaggerSettings>();

		if (!settings.Enable)
		{
			return app;
		}

		app.UseSwagger();

		app.UseSwaggerUI(options =>
		{
			// With RoutePrefix "swagger" and Version "v1" the UI loads /swagger/v1/swagger.json,
			// and the UI itself is served under the same prefix.
			options.SwaggerEndpoint($"/{settings.RoutePrefix}/{settings.Version}/swagger.json", settings.Version);
			options.RoutePrefix = settings.RoutePrefix;

			// Both scripts are added to the UI page by URL and fetched by the browser, so they
			// must be reachable at these paths.
			options.InjectJavascript("/swagger-ui/custom.js", "text/javascript");


			options.InjectJavascript("/swagger-ui/docs/rapipdf-min.js", "text/javascript");
		});

		return app;
	}
}
