using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Enums
{
    /// <summary>
    /// Column is 1 and Function is 2, so 0 matches neither.
    /// </summary>
    public enum DataSetFieldType
    {
        /// <summary>
        /// Поле типа - Колонка
        /// </summary>
        [Display(Name = "Column")]
        Column = 1,
        /// <summary>
        /// Поле типа - Функция
        /// </summary>
        [Display(Name = "Function")]
        Function = 2
    }
}
