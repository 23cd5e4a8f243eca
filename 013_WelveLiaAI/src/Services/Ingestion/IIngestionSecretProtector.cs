namespace WelveLia.AI.Services.Ingestion;

// Защита секретов авто-подключения (API-ключ, токен) при сохранении в задаче инжеста.
// Контракт: Unprotect(Protect(x)) == x.
public interface IIngestionSecretProtector
{
    /// <summary>
    /// Output must round-trip through Unprotect unchanged.
    /// </summary>
    string Protect(string secret);
    string Unprotect(string encryptedSecret);
}
