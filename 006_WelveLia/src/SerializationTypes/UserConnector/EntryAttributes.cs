namespace WelveLia.SerializationTypes.UserConnector;

/// <summary>The directory attributes a connector's settings may pick from.</summary>
public class EntryAttributes
{
    public List<EntryAttribute> Data { get; set; } = [];
}

/// <summary>An attribute: <see cref="Label"/> is shown, <see cref="Value"/> is the attribute name.</summary>
public class EntryAttribute
{
    public string Label { get; set; }
    public string Value { get; set; }
}
