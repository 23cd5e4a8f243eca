/*
 * Returns the version number after an edit and optional user ids.
 */
namespace WelveLia.ViewModels
{
    public class EditReturnViewModel
    {
        public int NewVersion { get; set; }
        public List<Guid>? UserIds { get; set; }
    }
}
