/*
 * Business exception for an empty LDAP data import, with the usual three constructor forms: none,
 * message, and message plus inner exception.
 */
using System;

namespace WelveLia.Application.Exceptions.Concrete;

public class EmptyDataImportLdapException : BusinessException
{
    public EmptyDataImportLdapException()
    {
    }

    public EmptyDataImportLdapException(string message)
        : base(message)
    {
    }

    public EmptyDataImportLdapException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
