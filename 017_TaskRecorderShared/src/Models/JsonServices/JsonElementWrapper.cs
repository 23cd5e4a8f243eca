using System.Text.Json;
using System.Xml.XPath;

namespace TaskRecorder.Shared.Models.JsonServices;

/// <summary>
/// Wraps an optional JsonElement so chained indexers never throw on missing properties. A null
/// element stands for absent.
/// </summary>
public class JsonElementWrapper
{
    private readonly JsonElement? _element;

    public JsonElementWrapper(JsonElement? element)
    {
        _element = element;
    }

    public bool HasValue => _element.HasValue;

    /// <summary>
    /// Get methods need a present element of the matching kind. On an absent one, Value throws
    /// InvalidOperationException.
    /// </summary>
    public int GetInt32()
    {
        return _element.Value.GetInt32();
    }    
    
    public long GetInt64()
    {
        return _element.Value.GetInt64();
    }

    public string GetString()
    {
        return _element.Value.GetString();
    }

    public bool GetBoolean()
    {
        return _element.Value.GetBoolean();
    }
    
    public double GetDouble()
    {
        return _element.Value.GetDouble();
    }

    public decimal GetDecimal()
    {
        return _element.Value.GetDecimal();
    }

    public DateTime GetDateTime => _element!.Value.GetDateTime();

    public bool TryGetInt32(out int value)
    {
        value = 0;
        if (_element == null)
        {
            return false;
        }
            
        // The kind check comes first because JsonElement.TryGetInt32 throws, rather than returning
        // false, for non-number kinds.
        if (_element!.Value.ValueKind == JsonValueKind.Number)
        {
            // Also false when the number overflows Int32 or has a fraction, for example 3.5 or
            // 3000000000.
            return _element!.Value.TryGetInt32(out value);
        }     
        return false;
    }    
    
    public bool TryGetDouble(out double value)
    {
        value = 0;
        if (_element == null)
        {
            return false;
        }
            
        if (_element!.Value.ValueKind == JsonValueKind.Number)
        {
            return _element!.Value.TryGetDouble(out value);
        }     
        return false;
    }    
    
    public bool TryGetInt64(out long value)
    {
        value = 0;
        if (_element == null)
        {
            return false;
        }
            
        if (_element!.Value.ValueKind == JsonValueKind.Number)
        {
            return _element!.Value.TryGetInt64(out value);
        }     
        return false;
    }

    public bool TryGetDateTime(out DateTime value)
    {
        value = DateTime.MinValue;
        if (_element == null)
        {
            return false;
        }

        if (_element!.Value.ValueKind == JsonValueKind.String)
        {
            return _element!.Value.TryGetDateTime(out value);
        }
        return false;
    }

    public bool TryGetDecimal(out decimal value)
    {
        value = 0;
        if (_element == null)
        {
            return false;
        }
            
        if (_element!.Value.ValueKind == JsonValueKind.Number)
        {
            return _element!.Value.TryGetDecimal(out value);
        }     
        return false;
    }    
    
    public bool TryGetString(out string value)
    {
        value = null;
        try
        {
            if (_element == null)
            {
                return false;
            }

            // GetString returns null for a JSON null and throws for other non-string kinds. The
            // catch turns that into false.
            value = _element!.Value.GetString();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool TryGetBoolean(out bool value)
    {
        value = false;
        try
        {
            if (_element == null)
            {
                return false;
            }
            // Only true and false kinds succeed. Anything else is caught and reported as false.
            value = _element!.Value.GetBoolean();
            return true;
        }
        catch
        {
            return false;
        }
    }    

    public JsonElementWrapper this[string propertyName]
    {
        get
        {
            if (_element == null)
                return new JsonElementWrapper(null);
            
            // Indexing an array, string or number yields an absent wrapper instead of throwing.
            if (_element!.Value.ValueKind == JsonValueKind.Object)
            {
                if (_element.Value.TryGetProperty(propertyName, out var result))
                    return new JsonElementWrapper(result);
            }
            return new JsonElementWrapper(null);
        }
    }

    public override string ToString()
    {
        if (_element == null)
        {
            // Absent renders as empty. A JSON string keeps its quotes, since GetRawText returns
            // raw JSON.
            return string.Empty;
        }

        return _element!.Value.GetRawText();
    }
}
