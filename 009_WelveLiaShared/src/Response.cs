namespace WelveLia.Shared;

/// <summary>Response body of a request that failed with a message.</summary>
public class Response<T>(string message)
{
    public bool Succeeded { get; } = false;
    public string Message { get; } = message;
}
