namespace TaskRecorder.Core.Models;

/// <summary>
/// An object that can be stored as an identifier and rebuilt from it later.
/// </summary>
public interface IIdentifiable
{
    ISerializableIdentifier GetIdentifier();
}

public interface IIdentifiable<T> : IIdentifiable
{
    new ISerializableIdentifier<T> GetIdentifier();
}

public interface ISerializableIdentifier
{
    object ToObject();
}

public interface ISerializableIdentifier<T> : ISerializableIdentifier
{
    new T ToObject();
}
