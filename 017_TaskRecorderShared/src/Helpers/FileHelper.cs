namespace TaskRecorder.Shared.Helpers;

public static class FileHelper
{
    public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
    {
        var dir = new DirectoryInfo(sourceDir);

        if (!dir.Exists)
            throw new DirectoryNotFoundException(
                $"Source directory not found: {dir.FullName}");

        // Subdirectories are listed before the destination is created, so a new destination inside
        // the source is not copied into itself.
        var dirs = dir.GetDirectories();

        if (!Directory.Exists(destinationDir)) Directory.CreateDirectory(destinationDir);

        foreach (var file in dir.GetFiles())
        {
            var targetFilePath = Path.Combine(destinationDir, file.Name);
            // Existing files with the same name are overwritten.
            file.CopyTo(targetFilePath, true);
        }

        if (recursive)
            foreach (var subDir in dirs)
            {
                var newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                CopyDirectory(subDir.FullName, newDestinationDir, true);
            }
    }

    public static bool CanWriteToFile(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                // A missing file is judged by whether its folder accepts a new file.
                return CanWriteToFolder(Path.GetDirectoryName(filePath));
            }
            
            // Fails if access is denied or another process holds the file without sharing write.
            using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                return true;
            }
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool CanWriteToFolder(string folderPath)
    {
        try
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                return false;
            }
            
            // Probes by creating a random-named file that DeleteOnClose removes when the handle
            // closes. Buffer size 1 keeps it minimal.
            using (File.Create(
                       Path.Combine(folderPath, Path.GetRandomFileName()),
                       1,
                       FileOptions.DeleteOnClose))
            {
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
    public static string GetCorrectAppDataPath(string rawPath)
    {
        // Null and existing paths are returned unchanged.
        if (Directory.Exists(rawPath) || rawPath == null)
        {
            return rawPath;
        }

        try
        {
            // Reads the system-default-encoded bytes back as UTF-8 and uses the result only if
            // that directory exists.
            var bytes = System.Text.Encoding.Default.GetBytes(rawPath);
            var path = System.Text.Encoding.UTF8.GetString(bytes);
            if (Directory.Exists(path))
            {
                return path;
            }
        }
        catch
        {
            // ignored
        }

        return rawPath;
    }
}
