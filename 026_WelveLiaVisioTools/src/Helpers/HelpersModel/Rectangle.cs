namespace WelveLia.VisioTools.Helpers.HelpersModel
{
    public class Rectangle
    {
        private readonly double VisioCoordX;
        private readonly double VisioCoordY;
        private readonly double Width;
        private readonly double Height;

        public Rectangle(double x, double y, double width, double height)
        {
            VisioCoordX = x;
            VisioCoordY = y;
            Width = width;
            Height = height;
        }

        public bool Contains(double coordX, double coordY)
        {
            // X is included at the left edge and excluded at the right. Y is rounded up first and
            // must lie strictly between both edges, so a y of 2.1 is tested as 3.
            return VisioCoordX <= coordX 
                && coordX < VisioCoordX + Width
                && VisioCoordY < double.Ceiling(coordY)
                && double.Ceiling(coordY) < VisioCoordY + Height;
        }
    }
}
