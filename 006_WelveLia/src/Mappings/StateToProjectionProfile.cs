using Mapster;

namespace WelveLia.Mappings;

public partial class StateToProjectionProfile : IRegister
{
    /// <summary>
    /// Mapster's assembly scan creates registers through this parameterless constructor.
    /// </summary>
    public StateToProjectionProfile()
    {
    }

    /// <summary>
    /// No state type is adapted to a projection through Mapster yet, so nothing is configured.
    /// </summary>
    public void Register(TypeAdapterConfig config)
    {
    }
}
