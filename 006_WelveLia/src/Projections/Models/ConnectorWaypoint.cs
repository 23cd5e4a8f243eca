/*
 * One indexed bend point of a connector path.
 */
namespace WelveLia.Projections.Models
{
    using System;

    /// <summary>
    /// Index is a byte, so it ranges from 0 to 255.
    /// </summary>
    public record ConnectorWaypoint(double X, double Y, byte Index);
}
