/*
 * Adds a GET operation for /api/external/v1/health straight into the generated OpenAPI document,
 * under the External API v1 tag. Its 200 and 503 responses share one HealthResponse schema
 * produced by the document's schema generator. Only the 200 response carries an example body. An
 * empty security list marks the operation as callable without credentials.
 */
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using WelveLia.Application.DTOs.ExternalApi.V1;
using WelveLia.Helpers;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;

namespace WelveLia.Swagger.Filters;

/// <summary>Добавляет в спецификацию эндпоинт проверки доступности External API (реальный маршрут внешнего API).</summary>
public sealed class HealthCheckDocumentFilter : IDocumentFilter
{
    /// <summary>
    /// The same media type key is used for both responses, so a change here affects both.
    /// </summary>
    private const string MediaType = "application/json";

    /// <inheritdoc />
    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
        // The schema is generated through context.SchemaRepository, so HealthResponse is kept with
        // the document's other schemas. The result is assigned to both responses below.
        var healthSchema = context.SchemaGenerator.GenerateSchema(typeof(HealthResponse), context.SchemaRepository);

        // Assigning by key replaces any path item already present for this route, along with all
        // of its operations. The example's version comes from AppHelper.GetAppVersion and its
        // timestamp from DateTimeOffset.UtcNow, both read when the document is built. The
        // timestamp therefore shows the generation time, not a live response. An empty
        // operation-level security array overrides any document-level requirement, as the OpenAPI
        // specification defines.
        swaggerDoc.Paths["/api/external/v1/health"] = new OpenApiPathItem
        {
            Operations = new Dictionary<HttpMethod, OpenApiOperation>
            {
                [HttpMethod.Get] = new()
                {
                    Tags = new HashSet<OpenApiTagReference> { new("External API v1") },
                    Summary = "Проверка доступности API",
                    Description = "Не требует аутентификации и лицензии, не записывается в журнал аудита. Проверяет доступность базы данных приложения и хранилища ключей защиты данных. Предназначен для систем мониторинга.",
                    // анонимный вызов, без apiKey / Bearer (исключение из правила для этого пути)
                    Security = [],
                    Responses = new OpenApiResponses
                    {
                        ["200"] = new OpenApiResponse
                        {
                            Description = "Сервис работает.",
                            Content = new Dictionary<string, OpenApiMediaType>
                            {
                                [MediaType] = new OpenApiMediaType
                                {
                                    Schema = healthSchema,
                                    Example = new JsonObject
                                    {
                                        ["status"] = JsonValue.Create("healthy"),
                                        ["version"] = JsonValue.Create(AppHelper.GetAppVersion()),
                                        ["timestamp"] = JsonValue.Create(DateTimeOffset.UtcNow)
                                    }
                                }
                            }
                        },
                        ["503"] = new OpenApiResponse
                        {
                            Description = "Недоступна база данных приложения или хранилище ключей защиты данных, либо не ответила за секунду.",
                            Content = new Dictionary<string, OpenApiMediaType>
                            {
                                [MediaType] = new OpenApiMediaType { Schema = healthSchema }
                            }
                        }
                    }
                }
            }
        };
    }
}
