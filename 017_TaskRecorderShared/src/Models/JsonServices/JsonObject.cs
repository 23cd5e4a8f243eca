using System.Text.Json;

namespace TaskRecorder.Shared.Models.JsonServices;

/// <summary>
/// Owns the parsed JsonDocument, so dispose it to return its pooled memory. The root must be a JSON
/// object for the indexer.
/// </summary>
public sealed class JsonObject : IDisposable
{
    private readonly JsonDocument _jsonDocument;

    public JsonObject(string json)
    {

        try
        {
            _jsonDocument = JsonDocument.Parse(json);
        }
        catch (Exception)
        {
            throw;
        }
    }
    

    public JsonElementWrapper this[string propertyName]
    {
        get
        {
            // A missing name yields an absent wrapper, not an exception.
            if (_jsonDocument.RootElement.TryGetProperty(propertyName, out var result))
                return new JsonElementWrapper(result);
            return new JsonElementWrapper(null);
        }
    }    
    
    public override string ToString()
    {
        return _jsonDocument.RootElement.GetRawText();
    }

    public void Dispose()
    {
        _jsonDocument.Dispose();
    }
}
