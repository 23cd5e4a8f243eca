/*
 * Lays nodes out left to right from the origin in rows of at most maxElementsPerRow, starting each
 * new row below the previous one.
 */
using WelveLia.PmmCore.Schema;

namespace WelveLia.JsonTools
{
	/// <summary>
	/// Позиционирование новых элементов
	/// </summary>
	public class NodePlacer
	{
		/// <summary>
		/// Позиционирует новыве элементы
		/// </summary>
		public static void ArrangeNodes(List<ExportNode> nodes, int maxElementsPerRow = 5, int spacingX = 50, int spacingY = 50)
		{

			double currentX = 0;
			double currentY = 0;
			double rowHeight = 0;
			int elementsInRow = 0;

			foreach (var node in nodes)
			{
				if (elementsInRow >= maxElementsPerRow)
				{
					currentX = 0; 
					// The gap is the row's tallest node plus spacingY. For example, heights 30 and
					// 80 with a spacing of 50 move the next row 130 down.
					currentY += rowHeight + spacingY; 
					rowHeight = 0; 
					elementsInRow = 0;
				}

				node.X = currentX;
				node.Y = currentY;

				currentX += node.Width + spacingX;
				elementsInRow++;

				if (node.Height > rowHeight)
				{
					rowHeight = node.Height;
				}
			}
		}
	}
}
