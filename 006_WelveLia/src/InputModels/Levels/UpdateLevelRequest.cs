/*
 * Holds the single new level count for a level update.
 */
namespace WelveLia.InputModels.Levels;

public class UpdateLevelRequest
{
    public int LevelCount { get; set; }
}
