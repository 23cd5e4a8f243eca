namespace WelveLia.Shared.Interfaces.Common;

/// <summary>
/// Describes one changed parameter. In the example on Value, deletion records the entity in
/// OldValue with an empty NewValue. Creation records it only in NewValue. Update fills both, with
/// the before and after values. Each DisplayName row pairs a noun or value name with its Value.
/// </summary>
public interface IChangedParameter
{
    /// <summary>
    /// Кастомное наименование изменяемого параметра
    /// </summary>
    string ParameterName { get; set; }

    /// <summary>
    /// Старое значение параметра
    /// </summary>
    string OldValue { get; set; }

    /// <summary>
    /// Новое значение параметра
    /// </summary>
    string NewValue { get; set; }

    /// <summary>
    /// Значение параметра
    /// </summary>
    /// <example>
    /// При удалении сущности [MetaphorTableName][записывается]             в [DisplayName]="DeletedNoun" Value = ""
    /// При удалении сущности редактируемая сущность1[еще записывается]     в [DisplayName]="DeletedNoun" Value = "редактируемая сущность1"
    /// При удалении сущности редактируемая сущность1[записывается]         в [DisplayName]="OldValue"    Value = "редактируемая сущность1"
    /// При удалении сущности                        [еще записывается]     в [DisplayName]="NewValue"    Value = ""
    /// 
    /// При обновлении сущности [MetaphorTableName][записывается]           в [DisplayName]="UpdatedNoun" Value = ""
    /// При обновлении сущности редактируемая сущность1[еще записывается]   в [DisplayName]="UpdatedNoun" Value = "редактируемая сущность1"
    /// При обновлении сущности редактируемая сущность1[записывается]       в [DisplayName]="OldValue"    Value = "редактируемая сущность1"
    /// При обновлении сущности редактируемая сущность2[еще записывается]   в [DisplayName]="NewValue"    Value = "редактируемая сущность2"
    /// 
    /// При создании сущности [MetaphorTableName][записывается]              в [DisplayName]="CreatedNoun" Value = ""
    /// При создании сущности создаваемая сущность[еще записывается]         в [DisplayName]="CreatedNoun" Value = "создаваемая сущность"
    /// При создании сущности                     [еще записывается]         в [DisplayName]="NewValue"    Value = "создаваемая сущность"
    /// </example>
    string Value { get; set; }
}
