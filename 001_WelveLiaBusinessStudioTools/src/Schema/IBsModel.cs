namespace WelveLia.BusinessStudioTools.Schema;

/// <summary>
/// Represents a model element in Business Studio.
/// </summary>
internal interface IBsModel
{
    /// <summary>
    /// Gets the unique key of the model element.
    /// </summary>
    public string Key { get; }
}
