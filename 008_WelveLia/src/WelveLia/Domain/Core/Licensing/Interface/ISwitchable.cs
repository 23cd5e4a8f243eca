/*
 * Exposes one Enable flag that turns the implementing item on or off.
 */
namespace WelveLia.Domain.Core.Licensing.Interface
{
    public interface ISwitchable
    {
        bool Enable { get; set; }
    }
}
