/*
 * Paper sizes, from single sheets to multiples such as A4x6, with explicit values.
 */
namespace WelveLia.Domain.ProcessModeling.Enums;

public enum PaperType
{
    A4 = 0, 
    A3 = 1, 
    A2 = 2, 
    /// <summary>
    /// A1 takes 4, so value 3 is unused.
    /// </summary>
    A1 = 4, 
    A5 = 5,
    A4x2 = 6, 
    A4x3 = 7, 
    A4x4 = 8, 
    A4x5 = 9, 
    A4x6 = 10, 
    A3x2 = 11, 
    A3x3 = 12, 
    A3x4 = 13, 
    A3x5 = 14, 
    A3x6 = 15, 
    A2x2 = 16, 
    A2x3 = 17, 
    A2x4 = 18, 
    A2x5 = 19, 
    A2x6 = 20, 
    A1x2 = 21, 
    A1x3 = 22, 
    A1x4 = 23, 
    A1x5 = 24, 
    A1x6 = 25
};
