/*
 * Declares an empty request type with no members of its own.
 */
using Mapster;
using MapsterMapper;

namespace WelveLia.ViewModels.UserConnectors;

public class OpenIdConnectorPageRequest
{
}
