/*
 * Data types a data set field can take, explicitly numbered one to eight; every Display attribute
 * sets its display name to the member's own name, unchanged.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Enums
{
    public enum DataSetFieldDataType
    {
        [Display(Name = "String")] 
        String = 1,
        [Display(Name = "Numeric")]
        Numeric = 2,
        [Display(Name = "DateTime")]
        DateTime = 3,
        [Display(Name = "Date")]
        Date = 4,
        [Display(Name = "Time")]
        Time = 5,
        [Display(Name = "Decimal")]
        Decimal = 6,
        [Display(Name = "Boolean")]
        Boolean = 7,
        [Display(Name = "IndexColumn")]
        IndexColumn = 8
    }
}
