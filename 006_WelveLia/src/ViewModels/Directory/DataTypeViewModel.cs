/*
 * Integer id and name pair for a directory data type.
 */
namespace WelveLia.ViewModels.Directory;

public class DataTypeViewModel
{
    public int Id { get; set; }
    public string Name { get; set; }
}
