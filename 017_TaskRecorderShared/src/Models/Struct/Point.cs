/*
 * Mutable pair of integer X and Y coordinates, set through the public fields or the constructor.
 */
namespace TaskRecorder.Shared.Models.Struct
{
	public struct Point
	{
		public int X;
		public int Y;

		public Point(
				int x,
				int y)
		{
			X = x;
			Y = y;
		}
	}
}
