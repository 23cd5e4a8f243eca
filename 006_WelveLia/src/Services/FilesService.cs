/*
 * Keeps uploaded files in a temporary folder under the content root, named by the PSTempFolder
 * setting, which the constructor resolves before CheckExistenceFolders creates the folder or
 * throws. Uploads are saved under names carrying a new GUID, and archives are extracted into a
 * sibling folder and reduced to one relative file path. ClearTempFiles deletes day-old files.
 * Names from callers pass through CombineWithTempFolder, which rejects paths leading outside the
 * folder.
 */
using System.IO.Compression;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Http;
using WelveLia.Common.Interfaces;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Configuration;

namespace WelveLia.Services;

public class FilesService
{
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly string _psTempFolderName;
    private readonly string _psTempFolderPath;

    public FilesService(IConfiguration configuration, IHostEnvironment webHostEnvironment,
        IStringLocalizer<SharedResource> localizer)
    {
        _localizer = localizer;

        _psTempFolderName = configuration["PSTempFolder"];

        if (_psTempFolderName != null)
        {
            _psTempFolderPath = Path.Combine(webHostEnvironment.ContentRootPath, _psTempFolderName);
        }

        // Runs last because it reads both fields set above; with no setting the path stays null
        // and this call throws.
        CheckExistenceFolders();
    }

    public async Task<(string? FileName, Guid FileId)> SaveFormFileToTempFolder(IFormFile formFile)
    {
        var fileId = Guid.NewGuid();

        // For example "my#plan+v2.pdf" becomes "myplan_v2_<guid>.pdf", keeping the original
        // extension.
        var fileName = Path.GetFileNameWithoutExtension(formFile.FileName).Replace("#", "").Replace("+", "_") + "_" +
                       fileId + Path.GetExtension(formFile.FileName);

        var filePath = Path.Combine(_psTempFolderPath, fileName!);

        await using var fileStream = formFile.OpenReadStream();

        using (var fileWriter = File.OpenWrite(filePath))
        {
            await fileStream.CopyToAsync(fileWriter);
        }

        return (FileName: fileName, FileId: fileId);
    }

    public string GetTempFilePath(string fileName)
    {
        return CombineWithTempFolder(fileName);
    }

    public async Task<string> ExtractArhive(string fileName)
    {
        var filePath = GetTempFilePath(fileName);

        // The folder is named by the file name without its last extension, so "model.v1.zip"
        // extracts into "model.v1".
        var folderPath = CombineWithTempFolder(Path.ChangeExtension(fileName, null));

        // Without an overwrite flag this throws when an extracted file already exists, so
        // extracting the same archive twice fails.
        ZipFile.ExtractToDirectory(filePath, folderPath);

        // Top-level files come first; an archive that holds its files in a folder gives that folder's
        // first file.
        var firstFile = Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories).FirstOrDefault();

        // A path relative to the temporary folder. For example, "C:\app\tmp\model\a.bpmn" becomes
        // "model\a.bpmn" and "C:\app\tmp\model\data\a.bpmn" becomes "model\data\a.bpmn".
        var modelFilePath = Path.GetRelativePath(_psTempFolderPath, firstFile!);

        // An archive holding no files leaves firstFile null, and GetRelativePath throws before
        // this return.
        return modelFilePath;
    }

    public void ClearTempFiles()
    {
        // Only files directly in the folder are checked, so extracted folders stay; a file created
        // at 09:00 is deleted by a run after 09:00 the next day, in local time.
        var files = Directory.GetFiles(_psTempFolderPath);
        var dateTimeNow = DateTime.Now;

        foreach (var file in files)
        {
            if (File.GetCreationTime(file).AddDays(1) < dateTimeNow)
            {
                File.Delete(file);
            }
        }
    }

    private string CombineWithTempFolder(string relativePath)
    {
        var path = Path.Combine(_psTempFolderPath, relativePath);
        // Both sides are made absolute so that relative setting values and ".." segments compare
        // correctly; for example "a/b.zip" passes while "../b.zip" yields ".." and throws.
        var relative = Path.GetRelativePath(Path.GetFullPath(_psTempFolderPath), Path.GetFullPath(path));

        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar) || Path.IsPathRooted(relative))
        {
            throw new ArgumentException("The path must stay inside the temporary folder.", nameof(relativePath));
        }

        return path;
    }

    private static string Base64Encode(string plainText)
    {
        // Encodes the UTF-8 bytes; Base64Decode reverses it and throws FormatException on text
        // that is not valid Base64.
        var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
        return Convert.ToBase64String(plainTextBytes);
    }

    private static string Base64Decode(string base64EncodedData)
    {
        var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
        return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
    }

    private void CheckExistenceFolders()
    {
        if (string.IsNullOrEmpty(_psTempFolderName))
        {
            throw new Exception(_localizer["PSTempFolderPathIsNotSpecified"]
                .ToString());
        }

        if (!Directory.Exists(_psTempFolderPath))
        {
            Directory.CreateDirectory(_psTempFolderPath);
        }
    }
}
