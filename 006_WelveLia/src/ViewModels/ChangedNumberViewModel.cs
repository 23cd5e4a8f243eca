/*
 * Carries a new number string for an identified item at a given version.
 */
namespace WelveLia.ViewModels
{
    public class ChangedNumberViewModel
    {
        public Guid Id { get; set; }
        public int Version { get; set; }
        public string NewNumber { get; set; } = null!;
    }
}
