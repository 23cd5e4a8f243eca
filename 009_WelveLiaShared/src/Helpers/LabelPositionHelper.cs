using WelveLia.Shared.Enums;
using WelveLia.Shared.Interfaces;

namespace WelveLia.Shared.Helpers
{
    /// <summary>
    /// Helper class for determining text placement based on shape and label geometry.
    /// </summary>
    public static class LabelPositionHelper
    {
        /// <summary>
        /// Determines the text placement (Top, Right, Bottom, Left) based on the relationship
        /// between a shape's bounds and its label's bounds.
        /// </summary>
        /// <param name="shapeBounds">The bounds of the shape.</param>
        /// <param name="labelBounds">The bounds of the label.</param>
        /// <returns>The text placement relative to the shape.</returns>
        public static LabelPlacementType GetTextPlacement(IBounds shapeBounds, IBounds labelBounds)
        {
            // Without label bounds the placement defaults to Bottom. shapeBounds is not checked.
            if (labelBounds == null)
            {
                return LabelPlacementType.Bottom;
            }

            // Calculate the center points of the shape and label
            double shapeCenterX = shapeBounds.X + (shapeBounds.Width / 2);
            double shapeCenterY = shapeBounds.Y + (shapeBounds.Height / 2);

            double labelCenterX = labelBounds.X + (labelBounds.Width / 2);
            double labelCenterY = labelBounds.Y + (labelBounds.Height / 2);

            // The diagonals dy = dx and dy = -dx split the plane into four 90° sectors. Positive
            // dy counts as Bottom, so Y grows downward. Example: shape (0, 0, 100, 50) and label
            // (40, 80, 20, 10) give centers (50, 25) and (50, 85), so dx = 0, dy = 60, which is
            // Bottom.
            double dx = labelCenterX - shapeCenterX;
            double dy = labelCenterY - shapeCenterY;

            // Determine the direction of the label relative to the shape
            if (dy > dx && dy > -dx)
            {
                return LabelPlacementType.Bottom;
            }

            if (dy > dx && dy < -dx)
            {
                return LabelPlacementType.Left;
            }

            if (dy < dx && dy < -dx)
            {
                return LabelPlacementType.Top;
            }

            if (dy < dx && dy > -dx)
            {
                return LabelPlacementType.Right;
            }

            // Reached only when the centers lie exactly on a diagonal, including coincident
            // centers, or when a value is NaN.
            return LabelPlacementType.Bottom;
        }
    }
}
