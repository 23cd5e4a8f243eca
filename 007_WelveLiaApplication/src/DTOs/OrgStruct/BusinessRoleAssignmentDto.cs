namespace WelveLia.Application.DTOs.OrgStruct
{
    /// <summary>
    /// Привязка бизнес-роли
    /// </summary>
    public sealed record BusinessRoleAssignmentDto
    {
        /// <summary>
        /// Id бизнес-роли
        /// </summary>
        public required string Id { get; init; }

        /// <summary>
        /// Название бизнес-роли
        /// </summary>
        public required string Name { get; init; }
    }
}
