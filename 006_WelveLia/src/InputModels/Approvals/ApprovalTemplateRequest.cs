using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.InputModels.Approvals
{
    /// <summary>
    /// Stages must hold 1 to 49 entries. A null list skips both length checks, because those
    /// attributes pass null. Names are capped at 255 characters, and ApprovalDescription has no
    /// limit.
    /// </summary>
    public class ApprovalTemplateRequest
    {
        /// <summary>
        /// [Required] on a Guid is met by Guid.Empty, so an omitted Id still passes.
        /// </summary>
        [Required]
        public Guid Id { get; set; }

        /// <summary>
        /// Наименование шаблона
        /// </summary>
        [Required]
        [MaxLength(255, ErrorMessage = "TemplateName cannot be more than 255 characters.")]
        public string TemplateName { get; set; }

        /// <summary>
        /// Наименование процесса согласования
        /// </summary>
        [Required]
        [MaxLength(255, ErrorMessage = "ApprovalName cannot be more than 255 characters.")]
        public string ApprovalName { get; set; }

        /// <summary>
        /// Описание процесса согласования
        /// </summary>
        public string? ApprovalDescription { get; set; }

        /// <summary>
        /// Опубликовать после согласования
        /// </summary>
        public bool PublishImmediately { get; set; }

        /// <summary>
        /// Запретить смену согласующих
        /// </summary>
        public required bool BanChangeApprovers { get; set; }

        /// <summary>
        /// Запретить смену замещающих
        /// </summary>
        public bool BanChangeApproverDeputies { get; set; } = false;

        /// <summary>
        /// Этапы согласования
        /// </summary>
        [MinLength(1, ErrorMessage = "There must be at least one stage.")]
        [MaxLength(49, ErrorMessage = "There cannot be more than 49 stages.")]
        public List<ApprovalStageRequest> Stages { get; set; }
    }
}
