// Stand-in for WixToolset.Dtf.WindowsInstaller (the library is not served by any registry; the real
// one calls msi.dll). It opens an .msi read-only by itself: the compound file's streams, the string
// pool and the Property table, and answers SELECT `col` FROM `Property` WHERE `col` = 'value'.
using System.Text;
using System.Text.RegularExpressions;

namespace WixToolset.Dtf.WindowsInstaller;

public enum DatabaseOpenMode { ReadOnly, Transact, Direct, Create, CreateDirect }

public class Database : IDisposable
{
    private readonly Dictionary<string, byte[]> _streams = [];
    private readonly List<string?> _strings = [null];
    private readonly int _refSize;

    public Database(string filePath, DatabaseOpenMode openMode)
    {
        if (openMode != DatabaseOpenMode.ReadOnly) throw new NotSupportedException("Only read-only databases can be opened.");
        ReadCompoundFile(File.ReadAllBytes(filePath));
        var pool = Stream("_StringPool");
        var data = Stream("_StringData");
        int U16(int at) => BitConverter.ToUInt16(pool, at);
        _refSize = (U16(2) & 0x8000) != 0 ? 3 : 2;
        var codepage = U16(0) | ((U16(2) & 0x7FFF) << 16);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var encoding = codepage == 0 ? Encoding.Latin1 : Encoding.GetEncoding(codepage);
        for (int i = 4, offset = 0; i + 4 <= pool.Length;)
        {
            int len = U16(i), refs = U16(i + 2);
            if (len == 0 && refs == 0) { _strings.Add(""); i += 4; continue; }
            // A string over 64k: an empty entry, then the length's high word in the next entry's count.
            if (len == 0) { len = (U16(i + 6) << 16) + U16(i + 4); i += 8; }
            else i += 4;
            _strings.Add(encoding.GetString(data, offset, len));
            offset += len;
        }
    }

    public object? ExecuteScalar(string sql)
    {
        var m = Regex.Match(sql, @"^\s*SELECT\s+`?(\w+)`?\s+FROM\s+`?Property`?\s+WHERE\s+`?(\w+)`?\s*=\s*'([^']*)'\s*$", RegexOptions.IgnoreCase);
        if (!m.Success) throw new NotSupportedException($"Query not supported: {sql}");
        var table = Stream("Property");
        var rows = table.Length / (2 * _refSize);
        int Column(string name) => name.Equals("Property", StringComparison.OrdinalIgnoreCase) ? 0
            : name.Equals("Value", StringComparison.OrdinalIgnoreCase) ? 1 : throw new ArgumentException($"Unknown column {name}");
        string? Cell(int row, int column)
        {
            var at = (column * rows + row) * _refSize;
            var id = table[at] | table[at + 1] << 8 | (_refSize == 3 ? table[at + 2] << 16 : 0);
            return id < _strings.Count ? _strings[id] : null;
        }
        int select = Column(m.Groups[1].Value), where = Column(m.Groups[2].Value);
        for (var row = 0; row < rows; row++)
            if (Cell(row, where) == m.Groups[3].Value) return Cell(row, select);
        return null;
    }

    public void Dispose() { }

    private byte[] Stream(string tableName) =>
        _streams.TryGetValue(EncodeName(tableName), out var data) ? data : throw new InvalidDataException($"No stream {tableName}");

    /// <summary>A table's stream name: a 0x4840 mark, then the name's characters packed two per char.</summary>
    private static string EncodeName(string name)
    {
        static int Mime(char c) => c is >= '0' and <= '9' ? c - '0' : c is >= 'A' and <= 'Z' ? c - 'A' + 10
            : c is >= 'a' and <= 'z' ? c - 'a' + 36 : c == '.' ? 62 : c == '_' ? 63 : -1;
        var sb = new StringBuilder().Append((char)0x4840);
        for (var i = 0; i < name.Length; i++)
        {
            int a = Mime(name[i]), b = i + 1 < name.Length ? Mime(name[i + 1]) : -1;
            if (a < 0) sb.Append(name[i]);
            else if (b >= 0) { sb.Append((char)(0x3800 + a + (b << 6))); i++; }
            else sb.Append((char)(0x4800 + a));
        }
        return sb.ToString();
    }

    /// <summary>Reads every stream of a compound file (FAT and mini FAT chains, DIFAT beyond 109 sectors).</summary>
    private void ReadCompoundFile(byte[] f)
    {
        int I32(int at) => BitConverter.ToInt32(f, at);
        int ss = 1 << BitConverter.ToUInt16(f, 30), ms = 1 << BitConverter.ToUInt16(f, 32), cutoff = I32(56);
        var fatSectors = Enumerable.Range(0, 109).Select(i => I32(76 + i * 4)).Where(s => s >= 0).ToList();
        for (var d = I32(68); d >= 0; d = I32((d + 1) * ss + ss - 4))
            fatSectors.AddRange(Enumerable.Range(0, ss / 4 - 1).Select(i => I32((d + 1) * ss + i * 4)).Where(s => s >= 0));
        var fat = fatSectors.SelectMany(s => Enumerable.Range(0, ss / 4).Select(i => I32((s + 1) * ss + i * 4))).ToArray();
        byte[] Read(int start, long size, int[] table, byte[] source, int sectorSize, int baseOffset)
        {
            var result = new MemoryStream();
            for (var s = start; s >= 0 && result.Length < size; s = table[s])
                result.Write(source, baseOffset + s * sectorSize, (int)Math.Min(sectorSize, size - result.Length));
            return result.ToArray();
        }
        var dir = Read(I32(48), long.MaxValue, fat, f, ss, ss);
        long Size(int e) => ss == 512 ? BitConverter.ToUInt32(dir, e + 120) : BitConverter.ToInt64(dir, e + 120);
        var miniStream = Read(BitConverter.ToInt32(dir, 116), Size(0), fat, f, ss, ss);
        var miniFatBytes = Read(I32(60), long.MaxValue, fat, f, ss, ss);
        var miniFat = Enumerable.Range(0, miniFatBytes.Length / 4).Select(i => BitConverter.ToInt32(miniFatBytes, i * 4)).ToArray();
        for (var e = 0; e + 128 <= dir.Length; e += 128)
        {
            if (dir[e + 66] != 2) continue;
            var name = Encoding.Unicode.GetString(dir, e, Math.Max(0, BitConverter.ToUInt16(dir, e + 64) - 2));
            int start = BitConverter.ToInt32(dir, e + 116);
            var size = Size(e);
            _streams[name] = size < cutoff ? Read(start, size, miniFat, miniStream, ms, 0) : Read(start, size, fat, f, ss, ss);
        }
    }
}
