using WelveLia.Models.Enums.Approvals;
using WelveLia.Shared.Models.Approvals;

namespace WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates
{
    /// <summary>
    /// Этап согласования
    /// </summary>
    public class ApprovalStageDto
    {
        /// <summary>
        /// Id этапа согласования
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Имя этапа
        /// </summary>
        public string? StageName { get; set; }

        /// <summary>
        /// Порядковый номер
        /// </summary>
        public required ushort Order { get; set; }

        /// <summary>
        /// Список согласующих
        /// </summary>
        public List<ApproverDto> Approvers { get; set; }

        /// <summary>
        /// Тип согласования
        /// </summary>
        public ApprovalType ApprovalType { get; set; }

        /// <summary>
        /// Ввести ограничение по времени на согласование
        /// </summary>
        public bool LimitApprovalTime { get; set; }

        /// <summary>
        /// Запретить изменение только для согласующих
        /// </summary>
        public required bool BanChangeApprovers { get; set; }

        /// <summary>
        /// Запретить изменение только для замов согласующих
        /// </summary>
        public bool BanChangeApproverDeputies { get; set; }

        /// <summary>
        /// Разрешить изменение решений
        /// </summary>
        public bool AllowVoteChange { get; set; }

        /// <summary>
        /// Успешная завершенность этапа
        /// </summary>
        public ApprovalSuccessPrinciple SuccessPrinciple { get; set; }

        /// <summary>
        /// Процент необходимых одобрений для завершенности этапа
        /// </summary>
        public int? PercentageRequired { get; set; }

        /// <summary>
        /// Дата и время окончания этапа
        /// </summary>
        public DateTime? EndDateTime { get; set; }

        /// <summary>
        /// Статус простой при успешном согласовании
        /// </summary>
        public AbstainVoteStatus? AbstainVoteStatus { get; set; }
    }
}
