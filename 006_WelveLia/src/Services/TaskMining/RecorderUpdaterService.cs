/*
 * Finds the newest recorder installer in the wwwroot folder under the current working directory by
 * reading versions from inside the package files. MSI versions come from the Windows Installer
 * Property table. Debian versions come from walking the ar archive by hand, unpacking
 * control.tar.gz and reading the control manifest. The file with the highest version is returned
 * with its version and name.
 */
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using System.Dynamic;
using System.IO;
using System.Text;
using WixToolset.Dtf.WindowsInstaller;

namespace WelveLia.Services.TaskMining
{
    public class RecorderUpdaterService
    {
        /// <summary>
        /// The type is compared case-insensitively; any value other than msi or deb finds nothing
        /// and returns null. The result is an ExpandoObject with Version and FileName, the name
        /// without its folder.
        /// </summary>
        public object GetActualInstallerVersion(string type) {
            string exePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot");
            var maxVersion = new Version(0, 0, 0);
            string actualFileName = "";
            dynamic obj;
            if (type.Equals("msi", StringComparison.OrdinalIgnoreCase)) {
                // EndsWith here is case-sensitive, so a file ending in ".MSI" is not considered.
                var msiFiles = Directory.GetFiles(exePath).Where(x => x.EndsWith(".msi"));
                foreach (var msiFile in msiFiles) {
                    using var db = new Database(msiFile, DatabaseOpenMode.ReadOnly);

                    var productName = db.ExecuteScalar("SELECT `Value` FROM `Property` WHERE `Property` = 'ProductName'") as string;

                    // Packages with any other ProductName are skipped.
                    if (productName == "EVVIVIO Task Recorder") {
                        var versionString = db.ExecuteScalar("SELECT `Value` FROM `Property` WHERE `Property` = 'ProductVersion'") as string;

                        if (!string.IsNullOrEmpty(versionString) && Version.TryParse(versionString, out var currentVersion)) {
                            // The comparison is strict, so among equal versions the file listed
                            // first is kept.
                            if (IsNewer(currentVersion, maxVersion)) {
                                maxVersion = currentVersion;
                                actualFileName = msiFile;
                            }
                        }
                    }
                }
            }
            else if (type.Equals("deb", StringComparison.OrdinalIgnoreCase)) {
                var debFiles = Directory.GetFiles(exePath).Where(x => x.EndsWith(".deb"));
                foreach (var debFile in debFiles) {
                    string versionString;
                    try {
                        versionString = GetDebVersion(debFile);
                    }
                    catch (KeyNotFoundException) {
                        continue;
                    }
                    if (!string.IsNullOrEmpty(versionString)) {
                        // Strips a Debian epoch and revision, e.g. "2:1.4.3-1" becomes "1.4.3".
                        // Without a colon, IndexOf gives -1 and the substring starts at 0.
                        // TryParse rejects values such as "1.4~rc1".
                        string upstreamVersion = versionString.Substring(versionString.IndexOf(':') + 1);
                        int revisionIndex = upstreamVersion.LastIndexOf('-');
                        if (revisionIndex >= 0) upstreamVersion = upstreamVersion.Substring(0, revisionIndex);
                        if (Version.TryParse(upstreamVersion, out var currentVersion) && IsNewer(currentVersion, maxVersion)) {
                            maxVersion = currentVersion;
                            actualFileName = debFile;
                        }
                    }
                }
            }
            // A still-zero maximum means no candidate parsed above 0.0.0.
            if (maxVersion.Major == 0 && maxVersion.Minor == 0 && maxVersion.Build == 0) {
                return null;
            }
            obj = new ExpandoObject();
            obj.Version = maxVersion.ToString();
            obj.FileName = Path.GetFileName(actualFileName);
            return obj;
        }

        private bool IsNewer(Version current, Version max) {
            return current > max;
        }

        //.deb package reader
        public static string GetDebVersion(string debFilePath) {
            using (var stream = File.OpenRead(debFilePath)) {
                byte[] header = new byte[8];
                stream.Read(header, 0, 8);
                if (Encoding.ASCII.GetString(header) != "!<arch>\n")
                    throw new InvalidDataException("Not a valid .deb (ar) archive format.");

                while (stream.Position < stream.Length) {
                    // ar members start at even offsets, so odd-sized data is followed by one
                    // padding byte.
                    if (stream.Position % 2 != 0) stream.ReadByte();

                    byte[] entryHeader = new byte[60];
                    if (stream.Read(entryHeader, 0, 60) < 60) break;

                    // ar header layout: the name is in bytes 0-15 and the decimal size is in bytes
                    // 48-57, both space-padded.
                    string fileName = Encoding.ASCII.GetString(entryHeader, 0, 16).Trim();
                    string fileSizeString = Encoding.ASCII.GetString(entryHeader, 48, 10).Trim();
                    long entrySize = long.Parse(fileSizeString);

                    if (fileName.StartsWith("control.tar")) {
                        if (!fileName.EndsWith(".gz"))
                            throw new NotSupportedException("Modern '.xz' or '.zst' compressions require external decoders.");

                        var controlBytes = new byte[entrySize];
                        stream.Read(controlBytes, 0, (int)entrySize);

                        using var memoryStream = new MemoryStream(controlBytes);
                        using var gzipStream = new GZipInputStream(memoryStream);
                        using var tarStream = new TarInputStream(gzipStream, Encoding.UTF8);

                        TarEntry currentTarEntry;
                        while ((currentTarEntry = tarStream.GetNextEntry()) != null) {
                            if (Path.GetFileName(currentTarEntry.Name) == "control") {
                                using var reader = new StreamReader(tarStream, Encoding.UTF8);
                                string line;
                                string versionString = null;
                                bool isTargetPackage = false;

                                // Package and Version may come in either order; a Version seen
                                // first is returned once the matching Package line arrives. Both
                                // prefixes are eight characters long.
                                while ((line = reader.ReadLine()) != null) {
                                    if (line.StartsWith("Package:", StringComparison.OrdinalIgnoreCase)) {
                                        isTargetPackage = line.Substring(8).Trim().Equals("evvivio-task-recorder");
                                        if (isTargetPackage && versionString != null) return versionString;
                                    }
                                    if (line.StartsWith("Version:", StringComparison.OrdinalIgnoreCase)) {
                                        versionString = line.Substring(8).Trim();
                                        if (isTargetPackage) return versionString;
                                    }
                                }
                            }
                        }
                    }
                    else
                        stream.Seek(entrySize, SeekOrigin.Current);
                }
            }
            throw new KeyNotFoundException("The 'Version' identifier could not be parsed from the control manifest.");
        }
    }
}
