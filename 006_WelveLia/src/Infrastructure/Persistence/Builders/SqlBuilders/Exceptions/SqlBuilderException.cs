/*
 * Exception that carries only a caller-supplied message, with no inner exception.
 */
namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Exceptions;

public class SqlBuilderException(string message) : Exception(message);
