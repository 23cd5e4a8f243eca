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
            // X is included at the left edge and excluded at the right. Y must lie strictly
            // between both edges.
            return VisioCoordX <= coordX 
                && coordX < VisioCoordX + Width
                && VisioCoordY < coordY
                && coordY < VisioCoordY + Height;
        }
    }
}
