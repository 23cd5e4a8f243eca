namespace WelveLia.AI.Services.Operator;

/// <summary>
/// Dešifrovanie osobného klientskeho tokenu pri spájaní na daemon.
/// </summary>
public interface IPatDecryptor
{
    /// <summary>
    /// Returns the plain token used when connecting to the daemon.
    /// </summary>
    string Decrypt(string encryptedPat);
}
