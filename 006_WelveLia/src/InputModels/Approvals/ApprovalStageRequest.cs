using System.ComponentModel.DataAnnotations;
using Swashbuckle.AspNetCore.Annotations;
using WelveLia.Models.Enums.Approvals;
using WelveLia.Shared.Models.Approvals;

namespace WelveLia.InputModels.Approvals
{
    /// <summary>
    /// Annotations check each field on its own. [Required] on the value-type members Order,
    /// ApprovalType and SuccessPrinciple is met by any value, including 0 when omitted.
    /// PercentageRequired allows 0 to 100 inclusive, and null skips that check. BanChangeApprovers
    /// is required, so initialisers must set it; the other flags default to false.
    /// </summary>
    public class ApprovalStageRequest
    {
        /// <summary>
        /// Nullable, so one request can carry stages with and without an id.
        /// </summary>
        public Guid? Id { get; set; }

        /// <summary>
        /// Этап согласования
        /// </summary>
        [Required]
        public string StageName { get; set; }

        /// <summary>
        /// Список согласующих
        /// </summary>
        [Required]
        public List<ApproverRequest> Approvers { get; set; }

        /// <summary>
        /// Порядок этапов согласования
        /// </summary>
        [Required]
        public ushort Order { get; set; }

        /// <summary>
        /// Тип процесса согласования
        /// </summary>
        [Required]
        [SwaggerSchema("Тип процесса согласования. Возможные значения: 1 (Последовательный), 2 (только последовательный положительный результат), 3 (параллельный).")]
        public ApprovalType ApprovalType { get; set; }

        /// <summary>
        /// Ограничить время согласования
        /// </summary>
        public bool LimitApprovalTime { get; set; } = false;

        /// <summary>
        /// Запретить смену согласующих
        /// </summary>
        public required bool BanChangeApprovers { get; set; }

        /// <summary>
        /// Запретить смену замещающих
        /// </summary>
        public bool BanChangeApproverDeputies { get; set; } = false;

        /// <summary>
        /// Разрешить смену своего решения
        /// </summary>
        public bool AllowVoteChange { get; set; } = false;

        /// <summary>
        /// Принцип успешного согласования
        /// </summary>
        [Required]
        [SwaggerSchema("Принцип успешного согласования. Возможные значения: 1 (в процентах), 2 (Все согласны)")]
        public ApprovalSuccessPrinciple SuccessPrinciple { get; set; }

        /// <summary>
        /// Порог согласования
        /// </summary>
        [Range(0, 100)]
        public int? PercentageRequired { get; set; }

        /// <summary>
        /// Время окончания согласования
        /// </summary>
        public DateTime? EndDateTime { get; set; } = null;

        /// <summary>
        /// Статус голосов воздержавшихся
        /// </summary>
        [SwaggerSchema("Статус голосов \"воздержался\". Возможные значения: 1 (одобрено), 2 (не одобрено).")]
        public AbstainVoteStatus? AbstainVoteStatus { get; set; }
    }
}
