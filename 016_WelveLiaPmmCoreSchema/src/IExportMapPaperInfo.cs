namespace WelveLia.PmmCore.Schema
{
    /// <summary>
    /// Свойства листа мапы для экспорта.
    /// </summary>
    public interface IExportMapPaperInfo
    {
        /// <summary>
        /// Признак использования формата бумаги.
        /// </summary>
        bool PaperEnabled { get; set; }

        /// <summary>
        /// Тип формата бумаги.
        /// </summary>
        int PaperType { get; set; }
    }
}
