namespace WelveLia.SerializationTypes.Responses;

/// <summary>JSON body of a failed request: a message, optional field errors and the trace id.</summary>
public class ErrorResponse(string message, Dictionary<string, string>? errors = null, string? traceId = null)
{
    public string Message { get; } = message;
    public Dictionary<string, string>? Errors { get; } = errors;
    public string? TraceId { get; } = traceId;
}

/// <summary>JSON body of a failed request that carries a typed error.</summary>
public class ErrorResponse<T>(T error)
{
    public T Error { get; } = error;
}

/// <summary>JSON body of a successful change: a message and, when one was made or touched, its id.</summary>
public class SuccessResponse(string message, object? id = null)
{
    public string Message { get; } = message;
    public object? Id { get; } = id;
}

/// <summary>JSON body of a successful change that sends back the changed object, named by <paramref name="dataType"/>.</summary>
public class SuccessWithDataResponse<T>(string message, string dataType, T data)
{
    public string Message { get; } = message;
    public string DataType { get; } = dataType;
    public T Data { get; } = data;
}
