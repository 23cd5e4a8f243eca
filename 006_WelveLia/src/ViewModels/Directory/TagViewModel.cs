/*
 * Integer id and name of a directory tag.
 */
namespace WelveLia.ViewModels.Directory;

public class TagViewModel
{
    public int Id { get; set; }
    public string Name { get; set; }
}
