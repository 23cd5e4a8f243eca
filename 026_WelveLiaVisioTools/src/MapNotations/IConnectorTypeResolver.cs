/*
 * Derives a connector's ConnectionType from a shape, or returns null.
 */
using WelveLia.Shared.Enums;
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.MapNotations
{
    public interface IConnectorTypeResolver
    {
        ConnectionType? Resolve(Shape shape);
    }
}
