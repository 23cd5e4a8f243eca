/*
 * An exception type that only passes its message on to Exception.
 */
namespace WelveLia.Common.Extensions;

public class DataSetInUseException : Exception
{
    public DataSetInUseException(string message)
        : base(message)
    {
    }
}
