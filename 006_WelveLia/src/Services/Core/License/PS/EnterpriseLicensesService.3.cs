/*
 * Imports an uploaded license, either one Base64 key file or a zip of such keys, into tav inside a
 * single database transaction, and reports per-kind counts through a LicenseUploadResult.
 * UploadLicenseAsync chooses the batch or single path by file extension. Both paths decode each
 * key through GetLicense, which turns the license type into a UserLicense, MonitorLicense or
 * ProcessMiningLicense entity, or returns an error message with a null license. Accepted entities
 * are added to tav and tallied into one result object that every helper changes in place. Changes
 * are saved and committed only after parsing and the optional admin step succeed.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using NuGet.Packaging;
using QLicenseCore;
using WelveLia;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.Core.Licensing.Interface;
using SerializationTypes = WelveLia.SerializationTypes;
using ViewModels = WelveLia.ViewModels;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Operations;
using WelveLia.ViewModels;

namespace WelveLia.Services.Core.License.PS;

public partial class EnterpriseLicensesService: ILicensesService
{
    public async Task<SerializationTypes.LicenseUploadResult> UploadLicenseAsync(IFormFile licenseFile,
        CancellationToken cancellationToken, bool needOneProLicense = false, bool needAttachAdminLicense = false)
    {
        var uploadResult = new SerializationTypes.LicenseUploadResult();
        string fileLicenseExtension = Path.GetExtension(licenseFile.FileName).ToLower();
        // The whole upload is read into memory at once, and its length is cast to int for
        // ReadBytes.
        BinaryReader reader = new BinaryReader(licenseFile.OpenReadStream());
        byte[] fileArray = reader.ReadBytes((int)licenseFile.Length);

        // The transaction starts before parsing, so the entities the helpers add and the admin
        // step's work commit together. On the early return below, the await using disposes it
        // without a commit.
        await using IDbContextTransaction transaction = await tav.Database.BeginTransactionAsync(cancellationToken);

        // The extension is lower-cased, so ".zip" and ".ZIP" both take the batch path. Any other
        // extension, or none, is parsed as a single key.
        if (fileLicenseExtension == ".zip")
        {
            await UploadBatchLicenses(fileArray, uploadResult, needOneProLicense);
        }
        else
        {
            await UploadOneLicense(fileArray, fileLicenseExtension, uploadResult,
                needOneProLicense);
        }

        // Either helper may have marked the result failed, for example when no key parsed or a
        // required PRO license is absent. In that case nothing is saved or committed.
        if (uploadResult.IsUploadSuccessful is false)
        {
            return uploadResult;
        }

        if (needAttachAdminLicense)
        {
            // This runs only after the licenses were accepted. An Exception status aborts the
            // whole upload, and the exception's message becomes the error.
            var operationSetAdminLicense = await SetAdminLicense();
            if (operationSetAdminLicense.Status is StatusOperation.Exception)
            {
                await tav.SaveChangesAsync(cancellationToken);
                await transaction.RollbackAsync(cancellationToken);
                // The loaded count is passed as the unloaded count, so every license accepted so
                // far is reported as not uploaded.
                return await FillFailedUploadResult(uploadResult, operationSetAdminLicense.Exception!.Message,
                    uploadResult.LoadedLicensesCount);
            }
        }

        await tav.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // Success is restated as "at least one license was counted". For example, a single
        // dark-monitor key gives DarkMonitorCount = 1, so the result is true.
        uploadResult.IsUploadSuccessful = uploadResult.BaseLicensesCount > 0
                                          || uploadResult.ProLicensesCount > 0
                                          || uploadResult.DarkMonitorCount > 0
                                          || uploadResult.LightMonitorCount > 0
                                          || uploadResult.ProcessMiningCount > 0;
        return uploadResult;
    }

    /// <summary>
    /// Parses every extensionless entry of the zip, fails the whole batch when no key parsed or a
    /// required PRO license is missing, and otherwise adds each parsed entity to tav and counts it
    /// by kind.
    /// </summary>
    private async Task UploadBatchLicenses(byte[] fileArray, SerializationTypes.LicenseUploadResult uploadResult,
        bool needOneProLicense)
    {
        await using var stream = new MemoryStream(fileArray);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);

        ConcurrentBag<IEntityLicense>
            uploadedLicenses = new ConcurrentBag<IEntityLicense>();

        foreach (var entry in archive.Entries)
        {
            string fileLicenseExtension = Path.GetExtension(entry.Name).ToLower();
            string fileName = entry.Name;
            // Directory entries have an empty Name and are skipped. Files with any extension are
            // also skipped, and they are not counted as unloaded.
            if (string.IsNullOrEmpty(fileLicenseExtension) && string.IsNullOrEmpty(fileName) is false)
            {
                // Файл без расширения => лицензионный ключ
                using var memoryStream = new MemoryStream();
                await using var entryStream = entry.Open();
                await entryStream.CopyToAsync(memoryStream);

                // The entry's bytes are read as UTF-8 text, which GetLicense then treats as
                // Base64.
                var licenseGottenObject = Encoding.UTF8.GetString(memoryStream.ToArray());

                var licenseKeyValue = await GetLicense(licenseGottenObject, null);
                // A key that fails to parse adds null here. Its error message is dropped, so only
                // the counters record the failure.
                uploadedLicenses.Add(licenseKeyValue.Value);
            }
        }

        // Загрузка невалидна, если не удалось получить ни одной лицензии или все лицензии неподходящего формата
        if (uploadedLicenses.Count == 0 || uploadedLicenses.All(x => x == null))
        {
            // The batch fails as a whole when no entry held a key, or when every key failed. All
            // collected entries are reported as unloaded.
            await FillFailedUploadResult(uploadResult, tba["FilesIsInvalid"], uploadedLicenses.Count);
            return;
        }

        // The PRO requirement is met when any one active PRO user license is in the batch, not one
        // per entry.
        bool isExistOneProPmLicense = IsExistAtLeastOneProWelveLiaLicense(uploadedLicenses);
        if (needOneProLicense && isExistOneProPmLicense is false)
        {
            await FillFailedUploadResult(uploadResult, tba["ProLicenseNotExist"], uploadedLicenses.Count);
            return;
        }

        // Загрузка валидна, полностью или частично
        uploadResult.IsUploadSuccessful = true;
        // ConcurrentBag does not enumerate in insertion order. Only the counts depend on the loop,
        // and they do not depend on order.
        foreach (var entityLicense in uploadedLicenses)
        {
            switch (entityLicense)
            {
                // UserLicense
                case UserLicense userLicense:
                    tav.Add(userLicense);
                    // Of the three entity kinds, a license with the WelveLia type always counts as
                    // base. Otherwise a user license counts as PRO, a monitor license counts as
                    // dark or light, and a process-mining license counts as process mining.
                    if (userLicense.LicenseType == PMLicenseTypes.WelveLia )
                        uploadResult.BaseLicensesCount++;
                    else
                        uploadResult.ProLicensesCount++;
                    break;
                // MonitorLicense
                case MonitorLicense monitorLicense:
                    tav.Add(monitorLicense);
                    if (monitorLicense.LicenseType == PMLicenseTypes.WelveLia)
                        uploadResult.BaseLicensesCount++;
                    else if (monitorLicense.Type == TaskMonitorType.DarkMonitor)
                        uploadResult.DarkMonitorCount++;
                    else
                        uploadResult.LightMonitorCount++;
                    break;
                case ProcessMiningLicense processMiningLicense:
                    tav.Add(processMiningLicense);
                    // Every process-mining license is also listed with its UID and dates,
                    // including those counted as base.
                    uploadResult.ProcessMiningLicenses.Add(new SerializationTypes.UploadedProcessMiningLicense(
                        processMiningLicense.LicenseUID,
                        processMiningLicense.StartDate,
                        processMiningLicense.EndDate));

                    if (processMiningLicense.LicenseType == PMLicenseTypes.WelveLia)
                        uploadResult.BaseLicensesCount++;
                    else
                        uploadResult.ProcessMiningCount++;
                    break;
                // Параметры со значением null -> неудачная загрузка отдельного лицензионного ключа
                default:
                    // The null entries of failed keys land here. Each one adds to
                    // UnloadedLicensesCount.
                    uploadResult.IsUploadSuccessful = false;
                    uploadResult.UnloadedLicensesCount++;
                    break;
            }
        }

        // Example: three extensionless entries, two valid and one invalid, give
        // UnloadedLicensesCount = 1. Since 1 != 3, the batch counts as successful.
        uploadResult.IsUploadSuccessful = uploadResult.UnloadedLicensesCount != archive.Entries.Count;
        // This counts every archive entry, including skipped files with extensions and failed
        // keys.
        uploadResult.LoadedLicensesCount = archive.Entries.Count;
    }


    public async Task<LicenseUploadHistory[]> GetLicenseUploadHistoryRecords()
    {
        // GetLicenseHistoryAsync supplies the records. They are returned oldest first by
        // UploadDate.
        var historyRecords = (await GetLicenseHistoryAsync())
            .OrderBy(s=>s.UploadDate)
            .ToArray();

        return historyRecords;
    }

    #region Вспомогательные функции

    /// <summary>
    /// The whole file is treated as one Base64 key. A success adds the entity to tav, counts it,
    /// and sets LoadedLicensesCount to 1.
    /// </summary>
    private async Task UploadOneLicense(byte[] fileArray, string fileLicenseExtension,
        SerializationTypes.LicenseUploadResult uploadResult, bool needOneProLicense)
    {
        var licenseGottenObject = Encoding.UTF8.GetString(fileArray);

        var licenseKeyValue = await GetLicense(licenseGottenObject, null);

        // Лицензия невалидна
        if (licenseKeyValue.Value == null)
        {
            // GetLicense pairs a null license with its error message. That message is reported,
            // and one license is counted as unloaded.
            await FillFailedUploadResult(uploadResult, licenseKeyValue.Key, 1);
            return;
        }

        // The single license is wrapped in a one-element collection so the batch PRO check can be
        // reused.
        bool isExistOneProPmLicense = IsExistAtLeastOneProWelveLiaLicense([licenseKeyValue.Value]);
        // Нужна валидная лицензия PRO, но она не найдена
        if (needOneProLicense && isExistOneProPmLicense is false)
        {
            await FillFailedUploadResult(uploadResult, tba["ProLicenseNotExist"], 1);
            return;
        }

        switch (licenseKeyValue.Value)
        {
            // UserLicense
            case UserLicense userLicense:
                // A non-empty message paired with a license is treated as a rejection. The entity
                // is not added.
                if (string.IsNullOrEmpty(licenseKeyValue.Key) is false)
                {
                    uploadResult.IsUploadSuccessful = false;
                    uploadResult.ErrorMessage = licenseKeyValue.Key;
                    uploadResult.UnloadedLicensesCount++;
                    return;
                }

                tav.Add(userLicense);
                uploadResult.IsUploadSuccessful = true;
                if (userLicense.LicenseType == PMLicenseTypes.WelveLia)
                    uploadResult.BaseLicensesCount++;
                else
                    uploadResult.ProLicensesCount++;
                break;
            // MonitorLicense
            case MonitorLicense monitorLicense:
                if (string.IsNullOrEmpty(licenseKeyValue.Key) is false)
                {
                    uploadResult.IsUploadSuccessful = false;
                    uploadResult.ErrorMessage = licenseKeyValue.Key;
                    uploadResult.UnloadedLicensesCount++;
                    return;
                }

                tav.Add(monitorLicense);
                uploadResult.IsUploadSuccessful = true;
                if (monitorLicense.LicenseType == PMLicenseTypes.WelveLia)
                    uploadResult.BaseLicensesCount++;
                else if (monitorLicense.Type == TaskMonitorType.DarkMonitor)
                    uploadResult.DarkMonitorCount++;
                else
                    uploadResult.LightMonitorCount++;
                break;
            case ProcessMiningLicense processMiningLicense:
                // Лицензия валидна
                tav.Add(processMiningLicense);
                uploadResult.ProcessMiningLicenses.Add(new SerializationTypes.UploadedProcessMiningLicense(
                    processMiningLicense.LicenseUID,
                    processMiningLicense.StartDate,
                    processMiningLicense.EndDate));
                uploadResult.IsUploadSuccessful = true;

                if (processMiningLicense.LicenseType == PMLicenseTypes.WelveLia)
                    uploadResult.BaseLicensesCount++;
                else
                    uploadResult.ProcessMiningCount++;
                break;
            // This handles a license entity of any other kind. The message is reported, and the
            // method returns before setting LoadedLicensesCount.
            default:
                uploadResult.ErrorMessage = licenseKeyValue.Key;
                uploadResult.UnloadedLicensesCount++;
                return;

        }

        // This is reached only after one of the three known kinds was added.
        uploadResult.LoadedLicensesCount = 1;
    }

    /// <summary>
    /// Marks the result failed and sets the error text. The same instance is returned, so callers
    /// may ignore the return value.
    /// </summary>
    private async Task<SerializationTypes.LicenseUploadResult> FillFailedUploadResult(
        SerializationTypes.LicenseUploadResult uploadResult,
        string error, int? notUploadLicensesCount = null)
    {
        uploadResult.IsUploadSuccessful = false;
        uploadResult.ErrorMessage = error;
        // A null count leaves the existing UnloadedLicensesCount unchanged.
        if (notUploadLicensesCount != null)
            uploadResult.UnloadedLicensesCount = (int)notUploadLicensesCount;
        return uploadResult;
    }

    /// <summary>
    /// The PRO condition is an active UserLicense whose type is ProHPTHero or ProAIHPT. Monitor and
    /// process-mining licenses never satisfy it.
    /// </summary>
    private static bool IsExistAtLeastOneProWelveLiaLicense(IEnumerable<IEntityLicense> licenses) =>
        licenses.Any(x => x is UserLicense
            && x.LicenseStatus == LicenseStatus.Active
            && (x.LicenseType == PMLicenseTypes.ProHPTHero || x.LicenseType == PMLicenseTypes.ProAIHPT));

    /// <summary>
    /// Преобразует текст c Base64-представлением загруженного файла лицензии в экземпляр класса лицензии
    /// </summary>
    /// <param name="licenseBase64String">Текст c Base64-представлением загруженного файла лицензии</param>
    /// <param name="licenseName">Наименование загруженного файла лицензии</param>
    /// <returns>Экземпляр класса лицензии</returns>
    private async Task<KeyValuePair<string, IEntityLicense>> GetLicense(string licenseBase64String, string? licenseName)
    {
        try
        {
            // Decoding has two layers: Base64 to bytes, then the bytes read as UTF-8 text passed
            // to DeserializeLicenseFile. A malformed Base64 string throws FormatException, which
            // the general catch turns into LicenseIsIncorrect.
            var fileLicenseString = Encoding.UTF8.GetString(Convert.FromBase64String(licenseBase64String));
            ArgumentNullException.ThrowIfNull(fileLicenseString);
            var license =
                fileLicenseString.DeserializeLicenseFile();
            // The license type alone decides the entity kind. On success the key is String.Empty,
            // and on failure the license is null with a message in the key.
            switch (license.LicenseType)
            {
                case PMLicenseTypes.HPTRobot:
                {
                    var userProcessMiningLicense = license.ToUserLicenseEntity();

                    // Проверяем лицензию на соответствие
                    var warningFormat = CheckRobotLicenseHash(userProcessMiningLicense);
                    // A hash mismatch rejects the robot license with HCHashIsIncorrect and a null
                    // license.
                    if (warningFormat is false)
                        return new KeyValuePair<string, IEntityLicense>(tba["HCHashIsIncorrect"], null);
                    return new KeyValuePair<string, IEntityLicense>(String.Empty, userProcessMiningLicense);
                }
                case PMLicenseTypes.HPTHero:
                case PMLicenseTypes.ProHPTHero:
                case PMLicenseTypes.AI:
                case PMLicenseTypes.ProAIHPT:
                case PMLicenseTypes.HPTMaster:
                case PMLicenseTypes.WelveLia:
                case PMLicenseTypes.EntryLevel:
                case PMLicenseTypes.AITip:
                {
                    var userLicense = license.ToUserLicenseEntity();
                    return new KeyValuePair<string, IEntityLicense>(String.Empty, userLicense);
                }

                case PMLicenseTypes.HPTMonitorLight:
                case PMLicenseTypes.HPTMonitorDark:
                case PMLicenseTypes.MonitorPro:
                case PMLicenseTypes.MonitorProPlus:
                {
                    var userLicense = license.ToMonitorLicenseEntity();
                    return new KeyValuePair<string, IEntityLicense>(String.Empty, userLicense);
                }

                case PMLicenseTypes.PMO:
                case PMLicenseTypes.ProcessMining:
                case PMLicenseTypes.OneTip:
                case PMLicenseTypes.Academy:
                case PMLicenseTypes.OneCExpert:
                case PMLicenseTypes.OneCExpertPro:
                case PMLicenseTypes.TipBase:
                case PMLicenseTypes.TipExpert:
                case PMLicenseTypes.TipMaster:
                case PMLicenseTypes.TipBasePro:
                case PMLicenseTypes.TipExpertPro:
                case PMLicenseTypes.TipMasterPro:
                {
                    var userProcessMiningLicense = license.ToProcessMiningLicenseEntity();
                    return new KeyValuePair<string, IEntityLicense>(String.Empty, userProcessMiningLicense);
                }

                // Any type not listed above is rejected as an incorrect license.
                default:
                    return new KeyValuePair<string, IEntityLicense>(tba["LicenseIsIncorrect"], null);
            }
        }
        catch (PasswordException)
        {
            // PasswordException gets its own message, separate from the general format error.
            return new KeyValuePair<string, IEntityLicense>(tba["PasswordIsIncorrectOrMissing"], null);
        }
        catch (CryptographicException e)
        {
            // The cryptography error's own message is returned, not a message looked up from tba.
            return new KeyValuePair<string, IEntityLicense>(e.Message, null);
        }
        catch (Exception)
        {
            // Any other failure, such as bad Base64 or a deserialization error, is reported as an
            // incorrect license.
            return new KeyValuePair<string, IEntityLicense>(tba["LicenseIsIncorrect"], null);
        }
    }

    /// <summary>
    /// Производит валидацию хэша лицензии робота хелпдеска
    /// </summary>
    /// <param name="userLicense">Лицензия хелпдеска</param>
    /// <returns>true - хэш в сертификате совпал с актуальным хэшем блока Base64, false - иначе</returns>
    private bool CheckRobotLicenseHash(UserLicense userLicense)
    {
        // The stored LicenseFile is Base64-decoded, hashed with MD5 and re-encoded as Base64. The
        // result is compared ordinally, case-sensitive, with LicenseHash. A null or malformed
        // LicenseFile throws here, and GetLicense reports that as LicenseIsIncorrect.
        var computedHash = Convert.ToBase64String(MD5.Create().ComputeHash(Convert.FromBase64String(userLicense.LicenseFile)));
        return String.Equals(computedHash, userLicense.LicenseHash);
    }
    #endregion
}
