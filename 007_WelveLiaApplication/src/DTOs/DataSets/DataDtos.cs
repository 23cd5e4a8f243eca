using WelveLia.Application.DTOs.TaskRecorder;
using WelveLia.Application.DTOs.TaskRecorder.RecordingRules;
using WelveLia.Domain.Common.Enums;
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.DataSets;

/// <summary>
/// Типы строк для проверки на нарушение.
/// </summary>
public enum RowsType
{
    /// <summary>
    /// Вставляемые строки.
    /// </summary>
    Insertable = 1,

    /// <summary>
    /// Обновляемые строки.
    /// </summary>
    Updatable,

    /// <summary>
    /// Удаляемые строки.
    /// </summary>
    Deletable,
}

/// <summary>
/// Ошибки, возникшие при проверке строк.
/// </summary>
public enum ViolationRuleErrorTypes
{
    /// <summary>
    /// Ошибка.
    /// </summary>
    Error = 0,

    /// <summary>
    /// Предупреждение.
    /// </summary>
    Warning = 1,
}

/// <summary>
/// Типы правил нарушения.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ViolationRuleTypes
{
    /// <summary>
    /// В дочерней/родительской таблице данных не найдено поле для внешнего ключа со значением, указанным в таблице данных.
    /// </summary>
    ForeignKeyValueNotFound = 0,

    /// <summary>
    /// Не удалось привести значение к правильному типу.
    /// </summary>
    FailedToConvertValue,
    
    /// <summary>
    /// В обрабатываемой строке не найден соответствующий столбец.
    /// </summary>
    WrongColumnNames,
    
    /// <summary>
    /// В обрабатываемой строке отсутствует поле, определённое в качестве первичного ключа.
    /// </summary>
    PkColumnDoesNotExist,
    
    /// <summary>
    /// В обрабатываемой строке отсутствует поле, определённое в качестве обязательного.
    /// </summary>
    RequiredColumnDoesNotExist,
    
    /// <summary>
    /// В обрабатываемом наборе данных найдено несколько записей с одинаковыми составными ключами.
    /// </summary>
    DuplicateCompositeKeysFound,
    
    /// <summary>
    /// Запись не может содержать ссылку на саму себя.
    /// </summary>
    RecordCannotReferenceItself,
    
    /// <summary>
    /// Цикличность связи не разрешена.
    /// </summary>
    CycleRelationIsNotPossible,
    
    /// <summary>
    /// Этот столбец должен содержать уникальные данные, но этот набор данных уже содержит такое значение.
    /// </summary>
    DuplicateValue,
    /// <summary>
    /// Members without explicit values take them from their position, so inserting one above this
    /// renumbers it and every later member. JSON uses names through JsonStringEnumConverter, but
    /// any numeric use shifts.
    /// </summary>
    CompositeForeignKeyNotFound,
    
    /// <summary>
    /// Поле является обязательным, однако значение равно null.
    /// </summary>
    FieldIsRequiredButValueIsNull,
    
    /// <summary>
    /// Поле является обязательным и первичным ключом, однако значение равно null.
    /// </summary>
    FieldIsRequiredAndPkButValueIsNull,
    
    /// <summary>
    /// Ошибка в связанном наборе данных.
    /// </summary>
    ErrorInRelatedDataSet,

    // The checks of a file import (DataSetImportService).
    ConvertToDataTypeValue, DataSetCompositeForeignKeyViolation, DataSetPrimaryKeyViolation, DataSetRowNonExisting, DataSetRowReferenceToNonExistentRow, DbColumnMissingInExcel, DuplicateValueInUniqueColumn, DuplicatedPrimaryKey, DuplicatedRow, EnumerationValueOutOfList, ErrorInRelatedAvailableFieldsDataSet, FieldNotFound, IconValueOutOfList, InvalidBooleanValue, InvalidFieldValueDataType, LinkValueOutOfList, NonUniqueKeyCombinationDataSet, OrganizationalStructureElementNotFoundInFullTextFormat, PkDbColumnMissingInExcel, PrimaryKeyNotSet, RecursiveSelfReference, RelatedValueNotFound, RequiredDbColumnMissingInExcel, RequiredKeyNotSetField, SelfReferenceViolation, UniqueDataSetRowWithinSpecificDataSet, UniqueDataSetRowWithinUploadedFile,
}
