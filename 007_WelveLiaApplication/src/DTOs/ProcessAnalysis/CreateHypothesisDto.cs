namespace WelveLia.Application.DTOs.ProcessAnalysis
{
    /// <summary>
    /// Dto для создания гипотезы
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    public class CreateHypothesisDto<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Название гипотезы
        /// </summary>
        public string Title { get; set; } = default!;

        /// <summary>
        /// Обоснование
        /// </summary>
        public string Justification { get; set; } = default!;

        /// <summary>
        /// Рекомендация
        /// </summary>
        public string Recommendation { get; set; } = default!;

        /// <summary>
        /// Признак генерации ИИ
        /// </summary>
        public bool IsAI { get; set; }

        /// <summary>
        /// Id проекта
        /// </summary>
        public TKey ProjectId { get; set; } = default!;
    }
}
