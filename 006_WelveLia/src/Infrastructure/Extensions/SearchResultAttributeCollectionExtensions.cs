/*
 * Extension helpers read attributes from a directory search result by name, lowercasing the key
 * before lookup and throwing DirectoryAttributeNotFoundException with the original key when it is
 * absent. Single-value getters return only the first value of a multi-valued attribute; GetValues
 * returns the whole attribute. GetUserSid reads the SID attribute, converting a binary value
 * through LdapHelper and casting anything else to string.
 */
using System.DirectoryServices.Protocols;
using WelveLia.Application.Exceptions.Concrete.ObjectNotFoundExceptions;
using WelveLia.Helpers;


namespace WelveLia.Infrastructure.Extensions;

public static class SearchResultAttributeCollectionExtensions
{
    public static T GetValue<T>(this SearchResultAttributeCollection attributes, string key)
    {
        // Lookup uses the lowercased key, so "objectSid" is looked up as "objectsid"; the
        // exception still reports the key as passed.
        if (!attributes.Contains(key.ToLower()))
        {
            throw new DirectoryAttributeNotFoundException(key);
        }

        // Only index 0 is converted; a value Convert.ChangeType cannot turn into T throws instead
        // of returning a default.
        return (T)Convert.ChangeType(attributes[key.ToLower()][0], typeof(T));
    }

    public static object GetValue(this SearchResultAttributeCollection attributes, string key)
    {
        if (!attributes.Contains(key.ToLower()))
        {
            throw new DirectoryAttributeNotFoundException(key);
        }

        return attributes[key.ToLower()][0];
    }

    public static DirectoryAttribute GetValues(this SearchResultAttributeCollection attributes, string key)
    {
        if (!attributes.Contains(key.ToLower()))
        {
            throw new DirectoryAttributeNotFoundException(key);
        }

        return attributes[key.ToLower()];
    }

    public static string GetUserSid(this SearchResultAttributeCollection attributes, string objectSidKeyword)
    {
        var sid = attributes.GetValue(objectSidKeyword);

        // A SID value that is neither byte[] nor string makes the cast throw InvalidCastException.
        return sid is byte[] sidBytes ? LdapHelper.ConvertByteToStringSid(sidBytes) : (string)sid;
    }
}
