/*
 * Declares no members of its own and only marks itself as an IDynamicDataRequest.
 */
using WelveLia.InputModels;

namespace WelveLia.ViewModels
{
    public class DynamicDataRequestViewModel : IDynamicDataRequest
    {
    }
}
