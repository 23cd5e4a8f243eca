/*
 * Lets PdfSharp find fonts by scanning the OS font folders for .ttf files once, on first use, and
 * matching the requested family by file name. The face name passed back to PdfSharp is the font
 * file's path, which GetFont then reads.
 */
using PdfSharp.Fonts;

namespace WelveLia.ChromiumCore;

public sealed class SystemFontResolver : IFontResolver
{
    private static readonly Lazy<Dictionary<string, string>> Index = new(BuildIndex);

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // Falls back from the exact style to the family's regular face, then to any indexed font;
        // the result is null only when no .ttf was found.
        var path = Resolve(familyName, isBold, isItalic)
                   ?? Resolve(familyName, false, false)
                   ?? Index.Value.Values.FirstOrDefault();

        return path is not null ? new FontResolverInfo(path) : null;
    }

    public byte[]? GetFont(string faceName) =>
        File.Exists(faceName) ? File.ReadAllBytes(faceName) : null;

    private static string? Resolve(string family, bool bold, bool italic)
    {
        // A substring test on lowercase file names: "Open Sans" becomes "opensans" and matches
        // OpenSans-BoldItalic only when bold and italic are both requested. The first match in
        // enumeration order wins.
        var key = family.ToLowerInvariant().Replace(" ", "");
        foreach (var (name, path) in Index.Value)
        {
            var n = name.ToLowerInvariant();
            if (!n.Contains(key)) continue;
            var isBold = n.Contains("bold");
            var isItalic = n.Contains("italic") || n.Contains("oblique");
            if (isBold == bold && isItalic == italic) return path;
        }

        return null;
    }

    private static Dictionary<string, string> BuildIndex()
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in GetFontDirs().Where(Directory.Exists))
        foreach (var path in Directory.EnumerateFiles(root, "*.ttf", SearchOption.AllDirectories))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // File names are compared ignoring case, and a duplicate keeps the first path found.
            dict.TryAdd(name, path);
        }

        return dict;
    }

    private static string[] GetFontDirs()
    {
        if (OperatingSystem.IsMacOS())
            return
            [
                "/Library/Fonts",
                "/System/Library/Fonts",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Fonts")
            ];
        if (OperatingSystem.IsWindows())
            return [Environment.GetFolderPath(Environment.SpecialFolder.Fonts)];
        return ["/usr/share/fonts", "/usr/local/share/fonts"];
    }
}
