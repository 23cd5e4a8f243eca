namespace WelveLia.Application.Common.Persistence;

/// <summary>Checks that a connection string parses for the given database provider.</summary>
public interface IConnectionStringValidator
{
    bool TryValidate(string connectionString, string? dbProvider = null);
}
