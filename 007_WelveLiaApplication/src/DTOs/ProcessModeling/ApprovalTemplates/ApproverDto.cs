namespace WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates
{
    /// <summary>
    /// Согласующий
    /// </summary>
    public class ApproverDto
    {
        /// <summary>
        /// Id согласующего
        /// </summary>
        public required Guid Id { get; set; }

        /// <summary>
        /// Порядковый номер
        /// </summary>
        public required ushort Order { get; set; }

        /// <summary>
        /// Список заместителей данного согласующего
        /// </summary>
        public List<Guid> Deputies { get; set; } = [];
    }
}
