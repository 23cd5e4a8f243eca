namespace WelveLia.Application.DTOs.ProcessAnalysis
{
    /// <summary>
    /// Дто для подтверждения гипотезы
    /// </summary>
    public class ConfirmHypothesisDto
    {
        /// <summary>
        /// Id гипотезы
        /// </summary>
        public Guid Id { get; set; }
    }
}
