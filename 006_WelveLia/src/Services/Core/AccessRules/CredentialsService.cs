/*
 * Encrypts and decrypts stored credential strings with AES, using one key and IV held in the
 * CredentialInfos table, with both values wrapped by ASP.NET Core Data Protection. AddKeyInfo
 * creates that row: a new Aes instance generates the key and IV, which are Base64-encoded,
 * protected and saved. EncryptCredential and DecryptCredential each read the first CredentialInfo
 * row, then unprotect and decode the key and IV, and then run the stream transform. The ciphertext
 * travels as Base64. A CryptographicException on either path is logged with a key-store diagnostic
 * and rethrown, and any other exception is logged generically and rethrown. Both public methods
 * therefore need a row written earlier by AddKeyInfo under the same Data Protection application
 * name, key ring and purpose.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace WelveLia.Services.Core.AccessRules
{
    public class CredentialsService
    {
        /// <summary>
        /// The purpose string is part of the protection chain, so changing it makes every stored
        /// SecretKey and Salt fail to unprotect.
        /// </summary>
        private const string ProtectorPurpose = "WelveLia.Services.CredentialsService";

        private readonly IDataProtector _provider;
        private readonly PSDatabaseContext _db;
        private readonly ILogger<CredentialsService> _logger;
        private readonly string _applicationName;

        public CredentialsService(IDataProtectionProvider provider,
            PSDatabaseContext db, 
            ILogger<CredentialsService> logger,
            IOptions<DataProtectionOptions> dataProtectionOptions)
        {
            _provider = provider.CreateProtector(ProtectorPurpose);
            _db = db;
            _logger = logger;
            // This value only feeds the log text in LogUnreadableStore, with placeholder text used
            // when no discriminator is configured.
            _applicationName = dataProtectionOptions.Value.ApplicationDiscriminator ?? "(не задано)";
        }

        public string EncryptCredential(string credential)
        {
            // Null or empty input passes through unchanged without touching the database, which
            // also keeps it away from EncryptData's argument check.
            if (string.IsNullOrEmpty(credential))
            {
                return credential;
            }

            try
            {
                // The key row is read and unprotected again on every call, since nothing is cached
                // between calls.
                var credentialInfo = RequireCredentialInfo();
                var secretKey = Convert.FromBase64String(UnprotectKeyInfo(credentialInfo.SecretKey));
                // The stored salt serves as the AES IV, so one key and IV pair serves every
                // credential and the same input always yields the same Base64 output.
                var salt = Convert.FromBase64String(UnprotectKeyInfo(credentialInfo.Salt));
                var encryptedData = EncryptData(credential, secretKey, salt);
                return Convert.ToBase64String(encryptedData);
            }
            catch (CryptographicException exception)
            {
                // Unprotect failures caused by a wrong application name, purpose or key ring
                // arrive here and get the detailed diagnostic. A missing row or bad Base64 falls
                // through to the general handler instead.
                LogUnreadableStore(exception, "encrypt");
                throw;
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Attempt to encrypt credential has failed");
                throw;
            }
        }

        public string DecryptCredential(string encryptedCredential)
        {
            if (string.IsNullOrEmpty(encryptedCredential))
            {
                return encryptedCredential;
            }

            try
            {
                var credentialInfo = RequireCredentialInfo();
                var key = Convert.FromBase64String(UnprotectKeyInfo(credentialInfo.SecretKey));
                var iv = Convert.FromBase64String(UnprotectKeyInfo(credentialInfo.Salt));
                // The input must be the Base64 text produced by EncryptCredential. Otherwise
                // FormatException is logged by the general handler.
                var cipherText = Convert.FromBase64String(encryptedCredential);
                var decrypted = DecryptData(cipherText, key, iv);
                return decrypted;
            }
            catch (CryptographicException exception)
            {
                LogUnreadableStore(exception, "decrypt");
                throw;
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "Attempt to decrypt credential has failed");
                throw;
            }
        }

        /// <summary>
        /// CredentialInfo создаётся при старте приложения, поэтому его отсутствие диагностируется,
        /// а не уходит в <c>First()</c> с пустой сущностью ниже по стеку.
        /// </summary>
        private CredentialInfo RequireCredentialInfo()
        {
            // No ordering is applied, so the row returned is whichever the query yields first. An
            // empty table throws CredentialStoreUnavailableException, which both public methods
            // log and rethrow.
            return _db.CredentialInfos.FirstOrDefault() ?? throw new CredentialStoreUnavailableException(
                "Ключ шифрования учётных данных отсутствует. Он создаётся при старте приложения; так бывает, если базу сбросили из шаблона, не перезапустив приложение.");
        }

        /// <summary>
        /// Две с виду разные ошибки расшифровки сводятся к одной причине: хранилище ключей (база
        /// или каталог) больше не соответствует тому, которым пользовался процесс, зашифровавший
        /// строки. «The payload was invalid» — не сошлись имя приложения или цель защиты: они
        /// задают, какой ключ берётся из хранилища; «The key ... was not found in the key ring» —
        /// хранилище пересоздали, восстановили из другой копии либо процесс открывает не ту базу.
        /// Само сообщение они запутывают, поэтому в журнале состояние излагается сразу.
        /// </summary>
        private void LogUnreadableStore(Exception exception, string operation)
        {
            // These keys are only passed to the log as structured values and are not read from
            // configuration here.
            const string settingKey = "DataProtection:ApplicationName";
            const string keysSettingKey = "DatabaseSettings:ProtectionKeysConnectionString";

            _logger.LogError(exception,
                "Attempt to {Operation} credential has failed: сохранённый CredentialInfo не читается текущим приложением, имя DataProtection «{ApplicationName}». " +
                "Причины две. " +
                "«The payload was invalid» — имя приложения не то, под которым строку создали: по умолчанию им служит путь ContentRoot, закрепить можно настройкой {SettingKey}. " +
                "«The key ... was not found in the key ring» — база ключей потеряла ключ: её пересоздали, восстановили из другого места либо приложение смотрит не в ту базу ({KeysSettingKey}).",
                operation,
                _applicationName,
                settingKey,
                keysSettingKey);
        }

        /// <summary>
        /// Writes the text through StreamWriter's default UTF-8 encoding into a CryptoStream using
        /// the Aes defaults, CBC with PKCS7. For example, a 5-byte credential pads to 16 bytes,
        /// which become 24 Base64 characters, while an input of exactly 16 bytes grows to 32.
        /// </summary>
        private static byte[] EncryptData(string data, byte[] Key, byte[] IV)
        {
            // Check arguments.
            if (data is not { Length: > 0 })
                throw new ArgumentNullException("plainText");
            if (Key is not { Length: > 0 })
                throw new ArgumentNullException(nameof(Key));
            if (IV is not { Length: > 0 })
                throw new ArgumentNullException(nameof(IV));
            byte[]? encrypted;
            // Create an Aes object
            // with the specified key and IV.
            using (var aesAlg = Aes.Create())
            {

                aesAlg.Key = Key;
                aesAlg.IV = IV;
                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {

                            //Write all data to the stream.
                            swEncrypt.Write(data);
                        }
                        // The array is read only after the writer is disposed, because disposing
                        // it flushes and closes the CryptoStream, which appends the final padded
                        // block. ToArray still works on the closed MemoryStream.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }
            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        /// <summary>
        /// A wrong key or IV, or altered bytes, typically fail the padding check during ReadToEnd
        /// with a CryptographicException, which DecryptCredential sends to LogUnreadableStore.
        /// </summary>
        private static string DecryptData(byte[] encryptedData, byte[] Key, byte[] IV)
        {
            // Check arguments.
            if (encryptedData is not { Length: > 0 })
                throw new ArgumentNullException("cipherText");
            if (Key is not { Length: > 0 })
                throw new ArgumentNullException(nameof(Key));
            if (IV is not { Length: > 0 })
                throw new ArgumentNullException(nameof(IV));
            string? plaintext = null;

            // Create an Aes object
            // with the specified key and IV.
            using (var aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;
                // Create a decryptor to perform the stream transform.
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(encryptedData))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // Read the decrypted bytes from the decrypting stream
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            // The value read from the stream is always assigned before this point, unless an
            // exception has already left the method.
            return plaintext;
        }

        public string ProtectKeyInfo(string keyInfo)
        {
            return _provider.Protect(keyInfo);
        }

        /// <summary>
        /// Unprotect throws CryptographicException when the payload was made under another
        /// application name, purpose or key ring, which is the case that LogUnreadableStore
        /// describes.
        /// </summary>
        public string UnprotectKeyInfo(string keyInfo)
        {
            return _provider.Unprotect(keyInfo);
        }

        /// <summary>
        /// This method writes through the context it is given rather than _db, and it saves
        /// immediately. It adds a new row on every call without checking for an existing one.
        /// </summary>
        public void AddKeyInfo(PSDatabaseContext context)
        {
            CredentialInfo keyInfo = GenerateKeyInfo();
            context.Add(keyInfo);
            context.SaveChanges();
        }

        private CredentialInfo GenerateKeyInfo()
        {
            var keyInfo = new CredentialInfo();
            // The Aes object is disposed once its key and IV are copied out as Base64. With
            // default sizes the 32-byte key gives 44 characters and the 16-byte IV gives 24
            // characters before protection.
            using (var aesAlg = GenerateSecretKey())
            {
                var secretKey = Convert.ToBase64String(aesAlg.Key);
                var salt = Convert.ToBase64String(aesAlg.IV);
                keyInfo.SecretKey = ProtectKeyInfo(secretKey);
                keyInfo.Salt = ProtectKeyInfo(salt);
            }

            return keyInfo;
        }

        /// <summary>
        /// The caller owns the returned instance and must dispose it, as GenerateKeyInfo does with
        /// its using block.
        /// </summary>
        private Aes GenerateSecretKey()
        {
            var aes = Aes.Create();
            aes.GenerateKey();
            aes.GenerateIV();
            return aes;
        }
    }

    /// <summary>
    /// RequireCredentialInfo throws this when the CredentialInfos table has no row, and the inner
    /// exception is optional.
    /// </summary>
    public sealed class CredentialStoreUnavailableException : Exception
    {
        public CredentialStoreUnavailableException(string message, Exception? innerException = null)
            : base(message, innerException)
        {
        }
    }
}
