/*
 * A memory stream that ignores Close, and so Dispose, while AllowClose is false; AllowClose starts
 * true.
 */
namespace WelveLia.Export.Npoi;

public class NpoiMemoryStream : MemoryStream
{
    public NpoiMemoryStream() => AllowClose = true;

    public bool AllowClose { get; set; }
    public override void Close()
    {
        if (AllowClose)
        {
            base.Close();
        }
    }
}
