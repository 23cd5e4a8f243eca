using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using WelveLia.Application.DTOs.Common;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.DataSets;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes;

/// <summary>
/// Типы вариантов изменения в составе групп согласующих.
/// </summary>
public enum ApproverChangeType
{
    /// <summary>
    /// Only the first value is explicit, so 0 is no change type and inserting a member renumbers
    /// those after it.
    /// </summary>
    Added = 1,   // Согласующий добавлен.
    Updated,    // Подстановка согласующего изменена.
    Removed,    // Согласующий удален.
    Moved       // Согласующий перемещен.
}
