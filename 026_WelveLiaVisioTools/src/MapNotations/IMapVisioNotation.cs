/*
 * Maps a Visio element name to a name in the target notation.
 */
namespace WelveLia.VisioTools.MapNotations;

public interface IMapVisioNotation
{
    public string MapElement(string visioName);
}
