/*
 * Describes one global permission by string id, a description, and the resource and action it
 * covers.
 */
namespace WelveLia.ViewModels
{
    public class GlobalPermissionViewModel
    {
        public string Id { get; set; } = null!;
        public string Description { get; set; } = null!;
        public string Resource { get; set; } = null!;
        public string Action { get; set; } = null!;
    }
}
