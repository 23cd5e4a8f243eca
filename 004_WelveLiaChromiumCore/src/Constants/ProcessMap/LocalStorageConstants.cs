/*
 * Names the localStorage keys for the auth token and tours flag.
 */
namespace WelveLia.ChromiumCore.Constants.ProcessMap;

public class LocalStorageConstants
{
    public static string AUTH_TOKEN = "token";
    public static string TOURS_ENABLED = "toursIsEnabled";
}
