/*
 * Turns a personal access token string into its hash string.
 */
namespace WelveLia.Services.Interfaces.Core.Identity;

public interface IPersonalAccessTokenHasher
{
    string Hash(string token);
}
