/*
 * Encrypts and decrypts ingestion secrets through ASP.NET Core Data Protection with one protector
 * for the "IngestionSecret" purpose, so Unprotect accepts only text protected under that same
 * purpose.
 */
using Microsoft.AspNetCore.DataProtection;

namespace WelveLia.AI.Services.Ingestion;

public sealed class DataProtectionIngestionSecretProtector : IIngestionSecretProtector
{
    private readonly IDataProtector _protector;

    public DataProtectionIngestionSecretProtector(IDataProtectionProvider provider)
    {
        _protector = provider.CreateProtector("IngestionSecret");
    }

    public string Protect(string secret) => _protector.Protect(secret);

    public string Unprotect(string encryptedSecret) => _protector.Unprotect(encryptedSecret);
}
