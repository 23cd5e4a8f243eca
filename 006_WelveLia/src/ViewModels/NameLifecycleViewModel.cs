/*
 * Holds one identified text entry together with its date.
 */
namespace WelveLia.ViewModels
{
    public class NameLifecycleViewModel
    {
        public Guid Id { get; set; }
        public string Text { get; set; } = null!;
        public DateTime Date { get; set; }
    }
}
