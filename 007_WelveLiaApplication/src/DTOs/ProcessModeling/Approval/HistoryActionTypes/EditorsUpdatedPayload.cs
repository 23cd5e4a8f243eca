using WelveLia.Application.DTOs.Core.Identity;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes
{
    /// <summary>
    /// Пейлоуд обновления редакторов проекта
    /// </summary>
    /// <param name="addedEditors">Добавленные редакторы проекта</param>
    /// <param name="removedUsers">Удаленные редакторы проекта</param>
    public class EditorsUpdatedPayload(
        ShortUserDto[] addedEditors,
        ShortUserDto[] removedUsers) : HistoryActionPayload
    {
        /// <summary>
        /// Добавленные редакторы проекта
        /// </summary>
        public ShortUserDto[] AddedEditors { get; init; } = addedEditors;
        /// <summary>
        /// Удаленные редакторы проекта
        /// </summary>
        public ShortUserDto[] RemovedUsers { get; init; } = removedUsers;
    }
}
