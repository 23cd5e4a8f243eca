/*
 * Defines a record describing a directory: its id, its name and the names of property templates
 * tied to it. Also defines two business exceptions that can carry such a record for the code that
 * catches them.
 */
using System;

namespace WelveLia.Application.Exceptions.Concrete.Directory;

/// <summary>
/// Справочник найден
/// </summary>
/// <param name="Id">Идентификатор</param>
/// <param name="Name">Имя</param>
/// <param name="PropertyTemplateNames">Зависимые свойства</param>
public record DirectoryInfoRecord(
    string Id, // идентификатор
    string Name, // имя
    string[] PropertyTemplateNames // зависимые свойства
);

public class DirectoryDependsOnPropertyTemplateException : BusinessException
{
    /// <summary>
    /// Set only by the constructor that takes a record; stays null with every other constructor.
    /// </summary>
    public DirectoryInfoRecord Directory { get; private set; }

    public DirectoryDependsOnPropertyTemplateException()
    {
    }

    /// <param name="directory">Справочник</param>
    public DirectoryDependsOnPropertyTemplateException(DirectoryInfoRecord directory)
    {
        // Passes no message to the base, so the details travel only in Directory.
        Directory = directory;
    }

    public DirectoryDependsOnPropertyTemplateException(string message)
        : base(message)
    {
    }

    public DirectoryDependsOnPropertyTemplateException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Has the same shape as the exception above and carries the same kind of record.
/// </summary>
public class DirectoryIsRequaredException : BusinessException
{
    /// <summary>
    /// Filled only by the record constructor, otherwise null; that constructor also passes no
    /// message.
    /// </summary>
    public DirectoryInfoRecord Directory { get; private set; }

    public DirectoryIsRequaredException()
    {
    }

    /// <param name="directory">Справочник</param>
    public DirectoryIsRequaredException(DirectoryInfoRecord directory)
    {
        Directory = directory;
    }

    public DirectoryIsRequaredException(string message)
        : base(message)
    {
    }

    public DirectoryIsRequaredException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
