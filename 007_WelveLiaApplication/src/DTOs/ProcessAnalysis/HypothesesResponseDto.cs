namespace WelveLia.Application.DTOs.ProcessAnalysis
{
    /// <summary>
    /// Dto ответа от гипотез
    /// </summary>
    public class HypothesesResponseDto
    {
        /// <summary>
        /// Гипотезы
        /// </summary>
        public List<HypothesisDto> Hypotheses { get; set; } = [];
    }
}
