/*
 * Pairs an integer Id with a Name for a settings key.
 */
namespace WelveLia.ViewModels;

public class SettingsKeyViewModel
{
    public int Id { get; set; }

    public string Name { get; set; }
}
