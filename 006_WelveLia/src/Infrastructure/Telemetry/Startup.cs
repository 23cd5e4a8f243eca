/*
 * Binds the TelemetrySettings section and registers OpenTelemetry tracing, metrics and logging
 * when a service name and OTLP endpoint are present, all exporting over gRPC to that one endpoint.
 * If either setting is missing, the method logs a warning and returns without registering
 * telemetry. Each signal has its own Enable flag, and the instrumentation flags choose which
 * libraries feed the enabled signals. The provider's resource and a separately built
 * ResourceBuilder carry the same service identity and attributes.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Exporter;
using OpenTelemetry.Instrumentation.AspNetCore;
using Npgsql;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace WelveLia.Infrastructure.Telemetry;

internal static class Startup
{
    internal static IServiceCollection AddTelemetry(
        this IServiceCollection services,
        IConfiguration config)
    {
        // Get returns null when the section is absent, and the check below treats that the same as
        // missing required values.
        var telemetrySettings = config.GetSection("TelemetrySettings").Get<TelemetrySettings>();

        if (telemetrySettings == null ||
            string.IsNullOrWhiteSpace(telemetrySettings.ServiceName) ||
            string.IsNullOrWhiteSpace(telemetrySettings.OtlpEndpoint))
        {
            // A provider is built from the registrations made so far only to obtain a logger for
            // this warning, and it is disposed at once. If no ILoggerFactory is registered yet,
            // the warning is skipped.
            using var tempProvider = services.BuildServiceProvider();
            var logger = tempProvider
                .GetService<ILoggerFactory>()?
                .CreateLogger("WelveLia.Infrastructure.Telemetry");

            logger?.LogWarning(
                "Telemetry is not configured: missing TelemetrySettings / ServiceName / OtlpEndpoint.");

            return services;
        }

        var serviceName = telemetrySettings.ServiceName;
        var serviceVersion = telemetrySettings.ServiceVersion;
        var environmentName = telemetrySettings.Environment;
        var customerId = telemetrySettings.CustomerId;
        // The guard above returned when OtlpEndpoint was null or whitespace, which is why the
        // null-forgiving operator is used here. An endpoint that is not a valid absolute URI still
        // makes the exporters' new Uri calls throw.
        var otlpEndpoint = telemetrySettings.OtlpEndpoint!;
        var sampleRatio = telemetrySettings.SampleRatio;

        // The instance id comes from HOST_INSTANCE_ID, then from HOSTNAME. Only when both are
        // unset is a fresh 32-digit GUID used, and that GUID changes on every start.
        var instanceId =
            Environment.GetEnvironmentVariable("HOST_INSTANCE_ID") ??
            Environment.GetEnvironmentVariable("HOSTNAME") ??
            Guid.NewGuid().ToString("N");

        // Each pipeline below receives this builder through SetResourceBuilder. Attribute values
        // may be null when the matching settings are unset.
        var resourceBuilder = ResourceBuilder
            .CreateDefault()
            .AddService(serviceName: serviceName, serviceVersion: serviceVersion, serviceInstanceId: instanceId)
            .AddAttributes(new Dictionary<string, object>
            {
                ["deployment.environment"] = environmentName,
                ["customer.id"] = customerId,
                ["host.name"] = Environment.MachineName,
                ["process.pid"] = Environment.ProcessId
            });

        var otel = services
            .AddOpenTelemetry()
            .ConfigureResource(rb => rb
                .AddService(
                    serviceName: serviceName,
                    serviceVersion: serviceVersion,
                    serviceInstanceId: instanceId)
                .AddAttributes(new Dictionary<string, object>
                {
                    ["deployment.environment"] = environmentName,
                    ["customer.id"] = customerId,
                    ["host.name"] = Environment.MachineName,
                    ["process.pid"] = Environment.ProcessId
                }));

        if (telemetrySettings.EnableTraces)
        {
            otel.WithTracing(tracing =>
            {
                // Only spans from the process-modeling source and from the instrumentations added
                // below are collected. Spans that have a parent keep the parent's sampling
                // decision. Root spans are sampled by trace id at SampleRatio, so 0.25 keeps about
                // a quarter of new traces and the default of 0 keeps none.
                tracing
                    .AddSource(ProcessModelingDiagnostics.SourceName)
                    .SetResourceBuilder(resourceBuilder)
                    .SetSampler(new ParentBasedSampler(new TraceIdRatioBasedSampler(sampleRatio)));

                if (telemetrySettings.EnableAspNetCore)
                {
                    tracing.AddAspNetCoreInstrumentation(o =>
                    {
                        o.RecordException = true;
                        // Returning false keeps a request from being traced. A missing path
                        // becomes an empty string, so the checks below never see null.
                        o.Filter = httpContext =>
                        {
                            var path = httpContext.Request?.Path.Value ?? string.Empty;

                            if (telemetrySettings.IgnoreSignalR)
                            {
                                // These are substring tests, so any path containing /hub or
                                // /signalr anywhere is excluded, such as /api/hubs/x. Every
                                // WebSocket request is excluded as well.
                                if (path.Contains("/hub", StringComparison.OrdinalIgnoreCase) ||
                                    path.Contains("/signalr", StringComparison.OrdinalIgnoreCase) ||
                                    httpContext.WebSockets.IsWebSocketRequest)
                                {
                                    return false;
                                }
                            }

                            if (telemetrySettings.IgnorePathPrefixes is not null)
                            {
                                foreach (var prefix in telemetrySettings.IgnorePathPrefixes)
                                {
                                    // Blank prefixes are skipped. Matching is a case-insensitive
                                    // test on the start of the raw path, so /health also excludes
                                    // /healthz and /HEALTH/ready.
                                    if (!string.IsNullOrWhiteSpace(prefix) &&
                                        path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                                    {
                                        return false;
                                    }
                                }
                            }

                            return true;
                        };

                        if (telemetrySettings.IncludeUserIdentity)
                        {
                            o.EnrichWithHttpRequest = (activity, request) =>
                            {
                                if (request?.HttpContext?.User?.Identity?.IsAuthenticated == true)
                                {
                                    var user = request.HttpContext.User;
                                    // The claim types default to sub and name in
                                    // TelemetrySettings, so the long URI fallbacks apply only when
                                    // a setting is explicitly null. A claim that is absent or
                                    // empty adds no tag.
                                    var uid = user.FindFirst(telemetrySettings.UserIdClaimType
                                        ?? "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
                                    var uname = user.FindFirst(telemetrySettings.UserNameClaimType
                                        ?? "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")?.Value;

                                    if (!string.IsNullOrEmpty(uid)) activity?.SetTag("enduser.id", uid);
                                    if (!string.IsNullOrEmpty(uname)) activity?.SetTag("enduser.name", uname);
                                }

                                activity?.SetTag("http.request_content_length", request?.ContentLength);
                            };

                            o.EnrichWithHttpResponse = (activity, response) =>
                            {
                                activity?.SetTag("http.response_content_length", response?.ContentLength);
                            };
                        }
                    });
                }

                if (telemetrySettings.EnableEntityFrameworkCore)
                {
                    tracing.AddEntityFrameworkCoreInstrumentation(opt =>
                    {
                        opt.SetDbStatementForText = telemetrySettings.IncludeDbStatementText;
                        opt.EnrichWithIDbCommand = (activity, command) =>
                        {
                            activity?.SetTag("db.command.timeout", command.CommandTimeout);
                            activity?.SetTag("db.command.type", command.CommandType.ToString());

                            // Server and database tags are added only for Npgsql connections.
                            // Commands on other providers get just the timeout and command-type
                            // tags.
                            if (command.Connection is NpgsqlConnection npgsqlConn)
                            {
                                activity?.SetTag("db.system", "postgresql");
                                activity?.SetTag("server.address", npgsqlConn.Host);
                                activity?.SetTag("server.port", npgsqlConn.Port);
                                activity?.SetTag("db.name", npgsqlConn.Database);
                                if (!string.IsNullOrEmpty(npgsqlConn.UserName))
                                    activity?.SetTag("db.user", npgsqlConn.UserName);
                            }
                        };
                    });
                }

                // Every exporter in this method targets the same endpoint over gRPC, so that
                // endpoint must accept OTLP over gRPC for traces, metrics and logs alike.
                tracing.AddOtlpExporter(o =>
                {
                    o.Endpoint = new Uri(otlpEndpoint);
                    o.Protocol = OtlpExportProtocol.Grpc;
                });
            });
        }

        if (telemetrySettings.EnableMetrics)
        {
            otel.WithMetrics(metrics =>
            {
                metrics.SetResourceBuilder(resourceBuilder);

                if (telemetrySettings.EnableAspNetCore) metrics.AddAspNetCoreInstrumentation();
                if (telemetrySettings.EnableHttpClient) metrics.AddHttpClientInstrumentation();
                if (telemetrySettings.EnableRuntime) metrics.AddRuntimeInstrumentation();
                // Process instrumentation is added under the EnableEntityFrameworkCore flag, so
                // turning that flag off removes process metrics along with EF Core spans.
                if (telemetrySettings.EnableEntityFrameworkCore) metrics.AddProcessInstrumentation();

                metrics.AddOtlpExporter(o =>
                {
                    o.Endpoint = new Uri(otlpEndpoint);
                    o.Protocol = OtlpExportProtocol.Grpc;
                });
            });
        }

        if (telemetrySettings.EnableLogs)
        {
            services.AddLogging(loggingBuilder =>
            {
                loggingBuilder.Configure(options =>
                {
                    // With these options, every log scope carries the current trace, span and
                    // parent ids plus activity tags and baggage, so log records can be joined to
                    // the spans they were written in.
                    options.ActivityTrackingOptions =
                        ActivityTrackingOptions.SpanId |
                        ActivityTrackingOptions.TraceId |
                        ActivityTrackingOptions.ParentId |
                        ActivityTrackingOptions.Tags |
                        ActivityTrackingOptions.Baggage;
                });

                loggingBuilder.AddOpenTelemetry(o =>
                {
                    o.IncludeScopes = true;
                    o.IncludeFormattedMessage = true;
                    // ParseStateValues exports structured-log parameters as attributes, and
                    // IncludeScopes adds the scope values to each record.
                    o.ParseStateValues = true;
                    o.SetResourceBuilder(resourceBuilder);

                    o.AddOtlpExporter(opt =>
                    {
                        opt.Endpoint = new Uri(otlpEndpoint);
                        opt.Protocol = OtlpExportProtocol.Grpc;
                    });
                });
            });
        }

        if (!string.IsNullOrWhiteSpace(customerId))
        {
            // Baggage goes only on an activity that is current on this thread while services are
            // being registered. If none is running, nothing happens, and any exception from
            // AddBaggage is swallowed.
            try { System.Diagnostics.Activity.Current?.AddBaggage("customer.id", customerId); }
            catch { }
        }

        return services;
    }
}

/// <summary>
/// Bound from the TelemetrySettings configuration section. Properties missing from configuration
/// keep the initializers below, so every signal and instrumentation is on unless switched off.
/// </summary>
public class TelemetrySettings
{
    public string? ServiceName        { get; set; }
    public string? ServiceVersion     { get; set; }
    public string? Environment        { get; set; }
    public string? CustomerId         { get; set; }
    public string? OtlpEndpoint       { get; set; }
    /// <summary>
    /// The fraction of root traces to sample, passed as given to TraceIdRatioBasedSampler. It has
    /// no initializer, so it is 0 unless configured.
    /// </summary>
    public double  SampleRatio        { get; set; }
    public bool    IncludeDbStatementText { get; set; }

    public bool EnableTraces              { get; set; } = true;
    public bool EnableMetrics             { get; set; } = true;
    public bool EnableLogs                { get; set; } = true;
    public bool EnableAspNetCore          { get; set; } = true;
    public bool EnableHttpClient          { get; set; } = true;
    public bool EnableRuntime             { get; set; } = true;
    public bool EnableEntityFrameworkCore { get; set; } = true;
    public bool IncludeUserIdentity       { get; set; } = true;

    public string? UserIdClaimType   { get; set; } = "sub";
    public string? UserNameClaimType { get; set; } = "name";

    public bool IgnoreSignalR { get; set; } = true;
    /// <summary>
    /// The default prefixes kept out of request tracing. Setting this to null turns prefix
    /// filtering off.
    /// </summary>
    public string[]? IgnorePathPrefixes { get; set; } = ["/health", "/swagger", "/favicon", "/metrics"];
}
