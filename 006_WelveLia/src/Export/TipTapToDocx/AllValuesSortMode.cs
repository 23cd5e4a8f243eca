/*
 * Sort order for allValues output: alphabetical or by count, each either ascending or descending.
 */
namespace WelveLia.Export.TipTapToDocx;

public enum AllValuesSortMode
{
    AlphaAscending = 0,
    AlphaDescending = 1,
    CountAscending = 2,
    CountDescending = 3,
}
