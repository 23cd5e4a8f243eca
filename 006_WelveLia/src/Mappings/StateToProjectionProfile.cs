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
}
