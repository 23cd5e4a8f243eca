/*
 * Marks which connector end a connection uses; the names mirror the BeginX and EndX cells.
 */
namespace WelveLia.VisioTools.Schema.Base
{
    public enum ConnectType
    {
        BeginX,
        EndX
    }
}
