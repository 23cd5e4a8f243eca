/*
 * Brings the base-type catalog in the database up to date on startup. It first merges any
 * "Многострочный текст" type into the "Текст" type, then inserts the catalog types whose names are
 * not yet stored. Every change is saved together at the end of InitializeAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Constants.BaseTypes;

namespace WelveLia.Infrastructure.Persistence.Initialization.InitialCatalog;

public class BaseTypeSeeder : CustomSeeder, ICustomSeeder
{
    public BaseTypeSeeder(ILogger<BaseTypeSeeder> logger, PSDatabaseContext dbContext, IServiceProvider serviceProvider, ISystemStaticRulesService staticRulesService, IStringLocalizer<SharedResource> localizerShared)
        : base(logger, dbContext, serviceProvider, staticRulesService, localizerShared)
    {
        Priority = 1; // ОЧЕРЕДНОСТЬ НАПОЛНЕНИЯ
    }

    /// <summary>
    /// Works on tracked entities: it loads all stored base types, edits or removes some of them in
    /// memory, queues the missing ones, and commits everything with one save.
    /// </summary>
    public override async Task InitializeAsync(PSDatabaseContext dbContext, CancellationToken cancellationToken)
    {
        Logger.LogInformation("BaseTypeSeeder: InitializeAsync: Инициализация началась");

        // Must be set before the merge helper runs, because that helper queries DynamicFields and
        // PropertyTemplates through Db.
        Db = dbContext; // сохранение контекста БД

        // These entities are tracked, so edits made to them by the helper below are written by the
        // SaveChangesAsync at the end.
        var existingTypes = await Db.BaseTypes.ToListAsync(cancellationToken);

        ChangeEditorTypeOnTextBaseTypeAndRemoveMultiText(existingTypes);

        var existingTypesNames = existingTypes.Select(bt => bt.Name).ToList();

        // Matching is by Name only. For example, if the database already holds Text and Number,
        // the other 11 of the 13 catalog types are added, and Text and Number are left unchanged.
        var baseTypesToAdd = CreateBaseTypes()
            .Where(bt => !existingTypesNames.Contains(bt.Name))
            .ToList(); // получаем доступные BaseType для добавления из Shared библиотеки.

        Logger.LogInformation("BaseTypeSeeder: InitializeAsync: Добавление новых BaseTypes {count}", baseTypesToAdd.Count);

        if (baseTypesToAdd.Count != 0)
        {
            Db.BaseTypes.AddRange(baseTypesToAdd);
        }

        // Runs even when nothing was added, because it also commits the merge: the editor change,
        // the reassigned references and the deletion.
        await Db.SaveChangesAsync(cancellationToken);
        Logger.LogInformation("BaseTypeSeeder: InitializeAsync: Данные успешно сохранены в БД.");
    }

    private static List<BaseType> CreateBaseTypes()
    {
        return
        [
            CreateBaseType(new BaseDataType.Text()), // текст
            CreateBaseType(new BaseDataType.Number()), // чило
            CreateBaseType(new BaseDataType.Decimal()), // десятичное число
            CreateBaseType(new BaseDataType.Percent()), // процент
            CreateBaseType(new BaseDataType.Boolean()), // логическое
            CreateBaseType(new BaseDataType.Date()), // дата
            CreateBaseType(new BaseDataType.Time()), // время
            CreateBaseType(new BaseDataType.File()), // файл
            CreateBaseType(new BaseDataType.Link()), // ссылка
            CreateBaseType(new BaseDataType.Image()), // картинка
            CreateBaseType(new BaseDataType.Icon()), // иконка
            CreateBaseType(new BaseDataType.List()), // список
            CreateBaseType(new BaseDataType.Tree()), // дерево
        ];
    }

    /// <summary>
    /// Each new BaseType gets its own empty PropertyType, so adding the type also adds a new
    /// property type with it.
    /// </summary>
    private static BaseType CreateBaseType(IBaseType baseType)
    {
        return new BaseType
        {
            Name = baseType.Name,
            EditorType = baseType.EditorType,
            PropertyType = new PropertyType() { },
            DataType = baseType.DataType,
            Format = baseType.Format,
            Category = baseType.Category
        };
    }

    /// <summary>
    /// Both types must exist for anything to happen. After a successful run the multi-line type is
    /// deleted and is no longer found, so later runs change nothing.
    /// </summary>
    private void ChangeEditorTypeOnTextBaseTypeAndRemoveMultiText(List<BaseType> existingTypes)
    {
        var textBaseType = existingTypes.FirstOrDefault(bt => bt.Name == "Текст" &&
                                                              (bt.EditorType == "dxTextBox" ||
                                                               bt.EditorType ==
                                                               "dxTextArea")); // находим тип в бд с именем текст и с набором возможных типов редактирования, для изменения на единый - текстовый редактор
        var multiTextBaseTypeWithDxTextArea =
            existingTypes.FirstOrDefault(bt =>
                bt.Name == "Многострочный текст" &&
                bt.EditorType == "dxTextArea"); // Находим существующий тип Многострочный текст для удаления и замены на Text в динамических полях и шаблонах

        if (multiTextBaseTypeWithDxTextArea != null && textBaseType != null)
        {
            Logger.LogInformation("BaseTypeSeeder: InitializeAsync: Смена EditorType на dxTextArea у text типа");

            // Text takes over the multi-line editor, so fields moved onto Text keep the editing
            // behaviour they had before.
            textBaseType.EditorType = "dxTextArea";

            // Получаем все DynamicField, которые ссылаются на "Многострочный текст"
            var multiTextFields = Db.DynamicFields
                .Where(x => x.BaseTypeId == multiTextBaseTypeWithDxTextArea.Id)
                .ToList();

            // References are moved to the Text type before the multi-line type is removed, so no
            // dynamic field is left pointing at the deleted row.
            foreach (var field in multiTextFields) field.BaseTypeId = textBaseType.Id;

            // Получаем все PropertyTemplate, которые ссылаются на "Многострочный текст"
            var propertyTemplates = Db.PropertyTemplates
                .Where(x => x.TypeId == multiTextBaseTypeWithDxTextArea.PropertyTypeId)
                .ToList();

            // Templates refer to the PropertyTypeId, not the BaseType Id, so they are remapped
            // between the two types' property types.
            foreach (var propertyTemplate in propertyTemplates)
                propertyTemplate.TypeId = textBaseType.PropertyTypeId;

            // Удаляем "Многострочный текст" из BaseTypes
            Logger.LogInformation("BaseTypeSeeder: InitializeAsync: Удаление \"Многострочный текст\" из BaseTypes");
            // This only marks the entity for deletion. The row is deleted when InitializeAsync
            // calls SaveChangesAsync.
            Db.BaseTypes.Remove(multiTextBaseTypeWithDxTextArea);
        }
    }
}
