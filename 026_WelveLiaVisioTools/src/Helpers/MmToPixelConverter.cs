/*
 * Turns millimetres into pixels at 96 DPI via 25.4 mm per inch, so 25.4 mm gives 96.
 */
using System;

namespace WelveLia.VisioTools.Helpers
{
    public class MmToPixelConverter : IUnitConverter
    {
        private const double DPI = 96d;

        public double Convert(double value)
        {
            return value * (DPI / 25.4);
        }

    }
}
