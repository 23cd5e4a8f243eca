using WelveLia.Application.DTOs.DataSets;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.DTOs.OrgStruct
{
    /// <summary>
    /// Клиентский запрос на создание скелета организации.
    /// </summary>
    public class CreateSkeletonDto
    {
        /// <summary>
        /// Объекты верхнего уровня
        /// </summary>
        public DataSetCreateModelDto[] Datasets { get; set; } = null!;

        /// <summary>
        /// Отношения, не учтенные в <see cref="Datasets"/>
        /// </summary>
        public RelationshipStructureDto[]? Relations { get; set; }

        /// <summary>
        /// Шаблон строения оргструктуры.
        /// </summary>
        public OrgStructureTemplate OrgStructureTemplate { get; set; }

        /// <summary>
        /// Функционал бизнес-ролей доступен.
        /// </summary>
        public bool IsBusinessRolesEnabled { get; set; }
    }
}
