/*
 * Seeds the built-in directory tables, such as departments, positions, employees, IT systems,
 * system criticality, automation levels and allocation types, together with their fields, a few
 * preset rows, the lookup links between them and a shared tag. InitializeAsync first caches base
 * type ids from the database, because every field factory reads those ids. It then builds table
 * entities in memory and derives ModelRelationship objects from their fields. It copies field ids
 * onto each relationship and stores everything with one SaveChangesAsync call. Nothing is created
 * when any dynamic table already exists.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;

namespace WelveLia.Infrastructure.Persistence.Initialization.InitialCatalog;

/// <summary>
/// Seeder that creates the system directory tables once, on a database with no dynamic tables; it
/// is also exposed through ICustomSeeder.
/// </summary>
public class DynamicTablesSeeder : CustomSeeder, ICustomSeeder
{
    /// <summary>
    /// Resolved from the service provider and used for captions such as Staffing, Rate,
    /// ServiceNumber and the automation level names; generic captions come from the base
    /// LocalizerShared.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizer;
    /// <summary>
    /// Cached base type ids, filled by LoadBaseTypes. They stay 0 until it runs, and every
    /// Create*Table method reads them, so LoadBaseTypes must complete before any table is built.
    /// </summary>
    private int _stringTypeId;
    private int _intTypeId;
    private int _iconTypeId;
    private int _listTypeId;
    private int _boolTypeId;
    private int _dateTypeId;
    private int _fileTypeId;
    private int _floatTypeId;

    /// <summary>
    /// Passes all dependencies to CustomSeeder and sets this seeder's Priority.
    /// </summary>
    public DynamicTablesSeeder(
        ILogger<DynamicTablesSeeder> logger,
        PSDatabaseContext dbContext,
        IServiceProvider serviceProvider,
        ISystemStaticRulesService staticRulesService,
        IStringLocalizer<SharedResource> localizerShared)
        : base(logger, dbContext, serviceProvider, staticRulesService, localizerShared)
    {
        // Priority value stored on the base seeder.
        Priority = 10;
        _localizer = serviceProvider.GetService<IStringLocalizer<SharedResource>>();
    }

    /// <summary>
    /// Builds and saves the system tag, tables and relationships in one pass. The whole set is
    /// skipped when any dynamic table already exists, even if only some of the directories are
    /// present.
    /// </summary>
    public override async Task InitializeAsync(PSDatabaseContext dbContext, CancellationToken cancellationToken)
    {
        Logger.LogInformation("DynamicTablesSeeder: InitializeAsync: Инициализация началась");
        // Db must be assigned before LoadBaseTypes and the AddRange calls below, because both go
        // through the base Db property rather than the parameter.
        Db = dbContext;

        // AsNoTracking is enough here because the query only tests for existence; any row at all
        // disables seeding.
        var dynamicTablesExist = await dbContext.DynamicTables.AsNoTracking().AnyAsync(cancellationToken);

        // Runs even when seeding is skipped. It throws if any required base type name is missing
        // from BaseTypes.
        await LoadBaseTypes();

        // The tag is looked up with tracking, so an existing tag can be attached to the new tables
        // without being inserted again.
        var tag =
            await dbContext.DynamicTableTags.FirstOrDefaultAsync(tag => tag.Name == "Системные", cancellationToken);
        var tables = new List<DynamicTable>();
        var relationships = new List<ModelRelationship>();
        var tags = new List<DynamicTableTag>();

        if (!dynamicTablesExist)
        {
            // A new tag goes into the tags list for an explicit insert. A tag that already exists
            // is only referenced through each table's Tags.
            if (tag == null)
            {
                tag = new DynamicTableTag { Name = "Системные", IsRequired = true };
                tags.Add(tag);

                Logger.LogInformation("DynamicTablesSeeder: InitializeAsync: Добавление системного tag");
            }
            else
            {
                Logger.LogInformation("DynamicTablesSeeder: InitializeAsync: Системный tag уже существует.");
            }

            // Relationships are derived from the same in-memory table instances, so they point at
            // the exact DynamicField objects that will be inserted.
            tables.AddRange(InitializeTables(tag));
            relationships.AddRange(InitializeRelationships(tables));

            // Copies the client-generated field Guids onto the relationship foreign key properties
            // before saving.
            ConfigureTables(tables, relationships);

            Logger.LogInformation("DynamicTablesSeeder: InitializeAsync: Инициализированы динамические таблицы.");
        }
        else
        {
            Logger.LogInformation("DynamicTablesSeeder: InitializeAsync: Динамические таблицы уже существуют.");
        }

        // save
        if (tables.Count > 0 || relationships.Count > 0 || tags.Count > 0)
        {
            // When seeding was skipped all three lists are empty, and the else branch only logs.
            if (tables.Count > 0)
            {
                // Fields and cells are reached through each table's DynamicFields and Cells, and
                // the tag through Tags, so adding the tables brings that graph along.
                Db.DynamicTables.AddRange(tables);
            }

            if (relationships.Count > 0)
            {
                Db.ModelRelationships.AddRange(relationships);
            }

            if (tags.Count > 0)
            {
                Db.DynamicTableTags.AddRange(tags);
            }

            // One SaveChangesAsync call stores the tables, relationships and tag together.
            await dbContext.SaveChangesAsync(cancellationToken);

            Logger
                .LogInformation("DynamicTablesSeeder: InitializeAsync: Данные успешно сохранены в БД.");
        }
        else
        {
            Logger.LogInformation("DynamicTablesSeeder: InitializeAsync: Нет новых данных для добавления.");
        }
    }

    /// <summary>
    /// Builds only the tables whose names appear in the default directory list, in a fixed order.
    /// </summary>
    private List<DynamicTable> InitializeTables(DynamicTableTag tag)
    {
        var tables = new List<DynamicTable>();

        var directories = StaticRulesService.GetDefaultDirectories();

        // The names passed here must match the Name each factory assigns. InitializeRelationships
        // finds tables by these same strings.
        AddTableIfExists(directories, "Подразделения", () => CreateDepartmentsTable(tag), tables);
        AddTableIfExists(directories, "Должности", () => CreatePositionsTable(tag), tables);
        AddTableIfExists(directories, "Сотрудники", () => CreateEmployeesTable(tag), tables);

        AddTableIfExists(directories, "ИТ системы", () => CreateItSystemsTable(tag), tables);
        AddTableIfExists(directories, "Критичность системы", () => CreateSystemCriticalsTable(tag), tables);
        AddTableIfExists(directories, "Уровень автоматизации", () => CreateAutomationLevelTable(tag), tables);
        AddTableIfExists(directories, "Типы аллокации", () => CreateAllocationTypesTable(tag), tables);

        return tables;
    }

    /// <summary>
    /// Calls the factory only when tableName is present, so directories that are not enabled are
    /// never constructed.
    /// </summary>
    private static void AddTableIfExists(IReadOnlyList<string> directories, string tableName,
        Func<DynamicTable> createTableFunc, List<DynamicTable> tables)
    {
        // Exact, case-sensitive match against the directory list; a name that differs in any
        // character is skipped.
        if (directories.Contains(tableName))
        {
            tables.Add(createTableFunc());
        }
    }

    /// <summary>
    /// Creates Lookup relationships in which LeftField is the referenced key or id field and
    /// RightField is the referencing field. BindedFields names the display field, where one is set.
    /// </summary>
    private List<ModelRelationship> InitializeRelationships(List<DynamicTable> tables)
    {
        // Получаем FK
        var departmentsTable = tables.FirstOrDefault(t => t.Name == "Подразделения");
        // Each lookup returns null when that directory was not enabled, and each relationship
        // below is added only when every table it uses is present.
        var positionsTable = tables.FirstOrDefault(t => t.Name == "Должности");
        var employeesTable = tables.FirstOrDefault(t => t.Name == "Сотрудники");
        var itSystemsTable = tables.FirstOrDefault(t => t.Name == "ИТ системы");
        var systemCriticalsTable = tables.FirstOrDefault(t => t.Name == "Критичность системы");

        var relationships = new List<ModelRelationship>();
        // добавляем разные связи в таблицы
        // Подразделения: поле parentid с ключом id
        if (departmentsTable != null)
        {
            // Self-lookup on departments: a department's parentid refers to another department's
            // id and shows its name. Single throws unless exactly one key field and one parentid
            // field exist.
            relationships.Add(new ModelRelationship
            {
                LeftField = departmentsTable.DynamicFields.Single(x => x.IsKey),
                RightField = departmentsTable.DynamicFields.Single(x => x.Name == "parentid"),
                BindedFields = departmentsTable.DynamicFields.Where(x => x.Name == "name").ToList(),
                ModelRelationshipType = ModelRelationshipType.Lookup
            });
        }

        // Должности: номер подразделения -> id подразделений
        if (departmentsTable != null && positionsTable != null)
        {
            // A position's departmentid refers to the department key and shows the department
            // name.
            relationships.Add(new ModelRelationship
            {
                LeftField = departmentsTable.DynamicFields.Single(x => x.IsKey),
                RightField = positionsTable.DynamicFields.Single(x => x.Name == "departmentid"),
                BindedFields = departmentsTable.DynamicFields.Where(x => x.Name == "name").ToList(),
                ModelRelationshipType = ModelRelationshipType.Lookup
            });
        }

        //  сотрудники поле должности -> id должности
        if (positionsTable != null && employeesTable != null)
        {
            // An employee's positionid refers to the position key and shows the position name.
            relationships.Add(new ModelRelationship
            {
                LeftField = positionsTable.DynamicFields.Single(x => x.IsKey),
                RightField = employeesTable.DynamicFields.Single(x => x.Name == "positionid"),
                BindedFields = positionsTable.DynamicFields.Where(x => x.Name == "name").ToList(),
                ModelRelationshipType = ModelRelationshipType.Lookup
            });
        }

        // Self-lookup on IT systems, matched by alias rather than field name. "Id" lowers to "id",
        // and "Смежные системы" (linked_systems) lowers to the searched string. No BindedFields
        // are set.
        if (itSystemsTable != null)
        {
            relationships.Add(new ModelRelationship
            {
                LeftField = itSystemsTable.DynamicFields.FirstOrDefault(x => x.Alias.ToLower() == "id"),
                RightField = itSystemsTable.DynamicFields.FirstOrDefault(x =>
                    x.Alias.ToLower() == "смежные системы"),
                ModelRelationshipType = ModelRelationshipType.Lookup
            });
        }

        // Matches by lowered alias, so the field chosen is critical (alias "Критичность системы"),
        // not Critical, whose alias "Критичность" lowers to a different string.
        if (itSystemsTable != null && systemCriticalsTable != null)
        {
            relationships.Add(new ModelRelationship
            {
                LeftField = systemCriticalsTable.DynamicFields.FirstOrDefault(x =>
                    x.Alias.ToLower() == "id"),
                RightField = itSystemsTable.DynamicFields.FirstOrDefault(x =>
                    x.Alias.ToLower() == "Критичность системы".ToLower()),
                ModelRelationshipType = ModelRelationshipType.Lookup
            });
        }

        // Links the department key to the IT system field whose alias is "Использующие
        // подразделения" (podrazdeleniya).
        if (itSystemsTable != null && departmentsTable != null)
        {
            relationships.Add(new ModelRelationship
            {
                LeftField = departmentsTable.DynamicFields.FirstOrDefault(x => x.IsKey),
                RightField = itSystemsTable.DynamicFields.FirstOrDefault(x =>
                    x.Alias.ToLower() == "Использующие подразделения".ToLower()),
                ModelRelationshipType = ModelRelationshipType.Lookup
            });
        }

        return relationships;
    }

    /// <summary>
    /// Loads all base types once and picks ids by display name. It must run after Db is set and
    /// before any table factory.
    /// </summary>
    private async Task LoadBaseTypes()
    {
        var baseTypes = await Db.BaseTypes.ToListAsync();

        _stringTypeId = GetBaseTypeId("Текст", baseTypes);
        _intTypeId = GetBaseTypeId("Целое число", baseTypes);
        _iconTypeId = GetBaseTypeId("Иконка", baseTypes);
        _floatTypeId = GetBaseTypeId("Десятичное число", baseTypes);
        _listTypeId = GetBaseTypeId("Список", baseTypes);
        _boolTypeId = GetBaseTypeId("Истина/ложь", baseTypes);
        _dateTypeId = GetBaseTypeId("Текст", baseTypes);
        _fileTypeId = GetBaseTypeId("Ссылка", baseTypes);
    }

    /// <summary>
    /// First throws InvalidOperationException when no base type has exactly this name. This fails
    /// the whole seeding before anything is added.
    /// </summary>
    private static int GetBaseTypeId(string typeName, List<BaseType> baseTypes)
    {
        return baseTypes.First(x => x.Name == typeName).Id;
    }

    /// <summary>
    /// Departments, with three string fields. parentid is created through CreateField with
    /// isRequired true, so it is required as well, though it is not a key.
    /// </summary>
    private DynamicTable CreateDepartmentsTable(DynamicTableTag tag)
    {
        var table = new DynamicTable
        {
            Name = "Подразделения",
            Description = string.Empty,
            IsRequired = true,
            PropertyType = new PropertyType(),
            Tags = [tag],
            DynamicFields =
            [
                CreateKeyField("id", "Id", _stringTypeId),
                CreateRequiredField("name", LocalizerShared["Name"], _stringTypeId),
                CreateField("parentid", "ParentId", _stringTypeId, true)
            ]
        };

        // Priorities become id=1, name=2, parentid=3.
        return GetTableWithFieldPriority(table);
    }

    /// <summary>
    /// Positions, with six fields. The key alias is the literal "OBJID". departmentid is required,
    /// which the department lookup relies on.
    /// </summary>
    private DynamicTable CreatePositionsTable(DynamicTableTag tag)
    {
        var table = new DynamicTable
        {
            Name = "Должности",
            Description = string.Empty,
            IsRequired = true,
            PropertyType = new PropertyType(),
            Tags = [tag],
            DynamicFields =
            [
                CreateKeyField("id", "OBJID", _stringTypeId),
                CreateRequiredField("name", LocalizerShared["Name"], _stringTypeId),
                CreateField("type", LocalizerShared["Type"], _stringTypeId),
                CreateField("count", _localizer["Staffing"], _intTypeId),
                CreateField("rate", _localizer["Rate"], _floatTypeId),
                CreateRequiredField("departmentid", "DepartmentId", _stringTypeId)
            ]
        };

        // Priorities run 1 to 6 in the order the fields are declared.
        return GetTableWithFieldPriority(table);
    }

    /// <summary>
    /// Sets Priority to 1, 2, 3 and so on in DynamicFields list order, replacing any earlier value.
    /// For example, a table with fields id, name and icon gets priorities 1, 2 and 3. It returns
    /// the same instance.
    /// </summary>
    private DynamicTable GetTableWithFieldPriority(DynamicTable table)
    {
        var priority = 1;

        table.DynamicFields.ForEach(f => f.Priority = priority++);

        return table;
    }

    /// <summary>
    /// Employees, with five fields. The key caption is localized, and positionid is required so the
    /// position lookup can resolve.
    /// </summary>
    private DynamicTable CreateEmployeesTable(DynamicTableTag tag)
    {
        var table = new DynamicTable
        {
            Name = "Сотрудники",
            Description = string.Empty,
            IsRequired = true,
            PropertyType = new PropertyType(),
            Tags = [tag],
            DynamicFields =
            [
                CreateKeyField("id", _localizer["ServiceNumber"], _stringTypeId),
                CreateRequiredField("name", _localizer["Initials"], _stringTypeId),
                CreateField("rate", _localizer["Rate"], _floatTypeId),
                CreateRequiredField("positionid", "PositionId", _stringTypeId),
                CreateField("contacts", _localizer["Сontacts"], _stringTypeId)
            ]
        };

        return GetTableWithFieldPriority(table);
    }

    /// <summary>
    /// Automation levels, with three preset rows. Each row's cells follow the field order id, name
    /// and icon.
    /// </summary>
    private DynamicTable CreateAutomationLevelTable(DynamicTableTag tag)
    {
        var table = new DynamicTable
        {
            Name = "Уровень автоматизации",
            Description = string.Empty,
            IsRequired = true,
            PropertyType = new PropertyType(),
            Tags = [tag],
            DynamicFields =
            [
                CreateKeyField("id", "Id", _stringTypeId),
                CreateField("name", LocalizerShared["Description"], _stringTypeId),
                CreateField("icon", LocalizerShared["Icon"], _iconTypeId)
            ]
        };

        (string iconName, string icon)[] values = [
            (_localizer["Manual"], "Manual"),
            (_localizer["Automated"], "Gear"),
            (_localizer["Robotic"], "Robot")
        ];

        // A uint counter matches AddDataRow's rowIndex type. Rows get indexes 1, 2 and 3, and each
        // id is a new Guid, so the ids differ on every fresh seeding.
        for (uint i = 0; i < values.Length; i++)
        {
            // The third value is the icon JSON. For "Gear" it carries name "Gear.svg" and a data
            // URI built from GetIconBase64("Gear").
            AddDataRow(
                table,
                i + 1,
                Guid.NewGuid().ToString(),
                values[i].iconName,
                GetIconData(values[i].icon, GetIconBase64(values[i].icon))
            );
        }

        // Priorities are assigned after the rows are added; cells are tied to fields by position,
        // not by priority.
        return GetTableWithFieldPriority(table);
    }

    /// <summary>
    /// Allocation types, with an int-typed key and two preset rows.
    /// </summary>
    private DynamicTable CreateAllocationTypesTable(DynamicTableTag tag)
    {
        var table = new DynamicTable
        {
            Name = "Типы аллокации",
            Description = string.Empty,
            IsRequired = true,
            PropertyType = new PropertyType(),
            Tags = [tag],
            DynamicFields =
            [
                CreateKeyField("id", "Id", _intTypeId),
                CreateField("name", LocalizerShared["Name"], _stringTypeId)
            ]
        };

        // For example, i=0 adds row 1 with cells "1" and "Run", and i=1 adds row 2 with cells "2"
        // and "Change". Keys are stored as strings because every cell value is text.
        string[] values = ["Run", "Change"];

        for (uint i = 0; i < values.Length; i++)
        {
            AddDataRow(
                table,
                i + 1,
                (i + 1).ToString(),
                values[i]
            );
        }

        return GetTableWithFieldPriority(table);
    }

    /// <summary>
    /// System criticality levels, with no preset rows. tip_kritichnosti is a list field limited to
    /// three values.
    /// </summary>
    private DynamicTable CreateSystemCriticalsTable(DynamicTableTag tag)
    {
        var table = new DynamicTable
        {
            Name = "Критичность системы",
            Description = string.Empty,
            IsRequired = true,
            PropertyType = new PropertyType(),
            Tags = [tag],
            DynamicFields =
            [
                CreateKeyField("id", "Id", _stringTypeId),
                CreateRequiredField("name", "Наименование", _stringTypeId),
                CreateField("prostoy", "Простой в мес/год", _intTypeId),
                CreateField("srok_vostanovleniya", "Срок восстановления", _intTypeId),
                CreateField(
                    "tip_kritichnosti",
                    "Тип критичности",
                    _listTypeId,
                    false,
                    ["Не критична", "Стандартная", "Критичная"]
                )
            ]
        };
        // Priorities run 1 to 5 in field order.
        return GetTableWithFieldPriority(table);
    }

    /// <summary>
    /// IT systems, with 22 fields and no rows. The two critical fields differ in Name only by case,
    /// so relationships pick between them by alias.
    /// </summary>
    private DynamicTable CreateItSystemsTable(DynamicTableTag tag)
    {
        var table = new DynamicTable
        {
            Name = "ИТ системы",
            Description = string.Empty,
            IsRequired = true,
            PropertyType = new PropertyType(),
            Tags = [tag],
            DynamicFields =
            [
                CreateKeyField("id", "Id", _stringTypeId),
                CreateRequiredField("name", "Наименование полное", _stringTypeId),
                CreateField("name_short", "Наименование короткое", _stringTypeId),
                CreateField("sostav", "Состав системы", _stringTypeId),
                CreateField(
                    "klass",
                    "Класс системы",
                    _listTypeId,
                    false,
                    ["ERP", "MES", "PLM/PDM", "CRM", "SCADA", "BI", "MDM"]
                ),
                CreateField(
                    "status",
                    "Статус",
                    _listTypeId,
                    false,
                    [
                        "Перспективная", "Внедряется",
                        "Введена в эксплуатацию"
                    ]
                ),
                CreateField("linked_systems", "Смежные системы", _stringTypeId),
                CreateField("Critical", "Критичность", _stringTypeId),
                CreateField("vladelec", "Владелец", _stringTypeId),
                CreateField("processes", "Процессы", _stringTypeId),
                CreateField("critical", "Критичность системы", _stringTypeId),
                CreateField(
                    "razrabotka",
                    "Разработка",
                    _listTypeId,
                    false,
                    ["Собственная", "Вендор"]
                ),
                CreateField(
                    "tip_podderzhki",
                    "Тип поддержки",
                    _listTypeId,
                    false,
                    ["Собственная", "Собственная-вендор", "Вендор"]
                ),
                CreateField(
                    "licenzirovanie",
                    "Лицензирование",
                    _listTypeId,
                    false,
                    ["Ограниченное", "Бессрочное"]
                ),
                CreateField("inostrannoepo", "Иностранное ПО", _stringTypeId),
                CreateField("sobsvennaya_razrabotka", "Собственная разработка", _boolTypeId),
                CreateField(
                    "vozmozhnost_samostoyatelnoy_dorabotki",
                    "Возможность самостоятельной доработки",
                    _boolTypeId
                ),
                CreateField(
                    "ispolzuetsya",
                    "Используется",
                    _listTypeId,
                    false,
                    ["Не используется", "Готовится к выводу"]
                ),
                CreateField("trebuetsya_zamena", "Требуется замена", _boolTypeId),
                CreateField("date", "Дата ввода в эксплуатацию", _dateTypeId),
                CreateField("podrazdeleniya", "Использующие подразделения", _stringTypeId),
                CreateField("docs", "Паспорт системы/прочие документы", _fileTypeId)
            ]
        };
        // Priorities run 1 to 22, for example 7 for linked_systems, 11 for critical and 21 for
        // podrazdeleniya.
        return GetTableWithFieldPriority(table);
    }

    /// <summary>
    /// Key fields are required and unique, and they are the only fields with IsKey set.
    /// InitializeRelationships uses Single(x =&gt; x.IsKey), so each table needs exactly one of
    /// them.
    /// </summary>
    private static DynamicField CreateKeyField(string name, string alias, int typeId)
    {
        // Ids are generated on the client so that ConfigureTables can copy them onto relationships
        // before the insert.
        return new DynamicField
        {
            Id = Guid.NewGuid(),
            Name = name,
            Alias = alias,
            BaseTypeId = typeId,
            Description = string.Empty,
            IsKey = true,
            IsRequired = true,
            IsUnique = true
        };
    }

    /// <summary>
    /// Required, non-key field with AllowedValues left unset.
    /// </summary>
    private static DynamicField CreateRequiredField(string name, string alias, int typeId)
    {
        return new DynamicField
        {
            Id = Guid.NewGuid(),
            Name = name,
            Alias = alias,
            Description = string.Empty,
            BaseTypeId = typeId,
            IsRequired = true
        };
    }

    /// <summary>
    /// General field factory. isRequired defaults to false, and allowedValues carries the options
    /// for list-typed fields while staying null otherwise.
    /// </summary>
    private static DynamicField CreateField(
        string name,
        string alias,
        int typeId,
        bool isRequired = false,
        List<string> allowedValues = null
    )
    {
        return new DynamicField
        {
            Id = Guid.NewGuid(),
            Name = name,
            Alias = alias,
            BaseTypeId = typeId,
            Description = string.Empty,
            IsRequired = isRequired,
            AllowedValues = allowedValues
        };
    }

    /// <summary>
    /// Adds one cell per value to the field at the same position, so values[0] goes to the first
    /// field. More values than fields throws IndexOutOfRangeException, and a null value throws when
    /// ToString is called.
    /// </summary>
    private static void AddDataRow(DynamicTable table, uint rowIndex, params object[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            // Creates the Cells list the first time a field receives a row.
            if (table.DynamicFields[i].Cells == null)
            {
                table.DynamicFields[i].Cells = new List<DynamicCell>();
            }

            table.DynamicFields[i].Cells.Add(new DynamicCell
            {
                Id = Guid.NewGuid(),
                Value = values[i].ToString(),
                RowIndex = rowIndex
            }
            );
        }
    }

    /// <summary>
    /// Fills each relationship's foreign key ids from its field objects. Both LeftField and
    /// RightField must be set, because a null field throws here. The tables argument is not read.
    /// </summary>
    private static void ConfigureTables(List<DynamicTable> tables, List<ModelRelationship> relationships)
    {
        foreach (var relation in relationships)
        {
            relation.RightFieldId = relation.RightField.Id;
            relation.LeftFieldId = relation.LeftField.Id;
        }
    }

    /// <summary>
    /// Returns a hard-coded base64 body for the three known icon keys. Any other key throws
    /// ArgumentOutOfRangeException, which stops the table build.
    /// </summary>
    private static string GetIconBase64(string iconName)
    {
        return iconName switch
        {
            "Manual" =>
                "PD94bWwgdmVyc2lvbj0iMS4wIiBlbmNvZGluZz0idXRmLTgiPz48IS0tIFVwbG9hZGVkIHRvOiBTVkcgUmVwbywg" +
                "d3d3LnN2Z3JlcG8uY29tLCBHZW5lcmF0b3I6IFNWRyBSZXBvIE1peGVyIFRvb2xzIC0tPg0KPHN2ZyB3aWR0aD0iODAw" +
                "cHgiIGhlaWdodD0iODAwcHgiIHZpZXdCb3g9IjAgMCAyNCAyNCIgZmlsbD0ibm9uZSIgeG1sbnM9Imh0dHA6Ly93d3cu" +
                "dzMub3JnLzIwMDAvc3ZnIj4NCjxwYXRoIGQ9Ik0yMyA5TDE4LjgwMDEgMTMuMTk5OUwxNy4wMDAxIDExLjRNNi41IDIx" +
                "LjAwMDFIMTcuNUMxOC44ODA3IDIxLjAwMDEgMjAgMTkuODgwOCAyMCAxOC41MDAxQzIwIDE0LjQxOTQgMTQgMTQuNTAw" +
                "MSAxMiAxNC41MDAxQzEwIDE0LjUwMDEgNCAxNC40MTk0IDQgMTguNTAwMUM0IDE5Ljg4MDggNS4xMTkyOSAyMS4wMDAx" +
                "IDYuNSAyMS4wMDAxWk0xNiA3QzE2IDkuMjA5MTQgMTQuMjA5MSAxMSAxMiAxMUM5Ljc5MDg2IDExIDggOS4yMDkxNCA4" +
                "IDdDOCA0Ljc5MDg2IDkuNzkwODYgMyAxMiAzQzE0LjIwOTEgMyAxNiA0Ljc5MDg2IDE2IDdaIiBzdHJva2U9IiMwMDAw" +
                "MDAiIHN0cm9rZS13aWR0aD0iMS41IiBzdHJva2UtbGluZWNhcD0icm91bmQiIHN0cm9rZS1saW5lam9pbj0icm91bmQi" +
                "Lz4NCjwvc3ZnPg==",
            "Gear" =>
                "PHN2ZyB3aWR0aD0iMjQiIGhlaWdodD0iMjQiIHZpZXdCb3g9IjAgMCAyNCAyNCIgZmlsbD0ibm9uZSIgeG1sbnM9Imh0" +
                "dHA6Ly93d3cudzMub3JnLzIwMDAvc3ZnIj4KPHBhdGggZmlsbC1ydWxlPSJldmVub2RkIiBjbGlwLXJ1bGU9ImV2ZW5v" +
                "ZGQiIGQ9Ik05LjIzNDI5IDcuMjA5NjRMNi4wNzIzOCA2LjYyNzQ2QzUuMzE2NTggNy40NjA4NCA0LjczNDEgOC40NTQy" +
                "OSA0LjM4MTg0IDkuNTUwOTJMNi40Njg1OCAxMkw0LjM4MTg0IDE0LjQ0OTFDNC43MzQxIDE1LjU0NTcgNS4zMTY1OCAx" +
                "Ni41MzkyIDYuMDcyMzggMTcuMzcyNUw5LjIzNDI5IDE2Ljc5MDRMMTAuMzExNyAxOS44MjE1QzEwLjg1NiAxOS45Mzg0" +
                "IDExLjQyMDggMjAgMTIgMjBDMTIuNTc5MiAyMCAxMy4xNDQgMTkuOTM4NCAxMy42ODgzIDE5LjgyMTVMMTQuNzY1NyAx" +
                "Ni43OTA0TDE3LjkyNzYgMTcuMzcyNUMxOC42ODM0IDE2LjUzOTIgMTkuMjY1OSAxNS41NDU3IDE5LjYxODIgMTQuNDQ5" +
                "MUwxNy41MzE0IDEyTDE5LjYxODIgOS41NTA5MkMxOS4yNjU5IDguNDU0MjkgMTguNjgzNCA3LjQ2MDg0IDE3LjkyNzYg" +
                "Ni42Mjc0NkwxNC43NjU3IDcuMjA5NjRMMTMuNjg4MyA0LjE3ODQ4QzEzLjE0NCA0LjA2MTU1IDEyLjU3OTIgNCAxMiA0" +
                "QzExLjQyMDggNCAxMC44NTYgNC4wNjE1NSAxMC4zMTE3IDQuMTc4NDhMOS4yMzQyOSA3LjIwOTY0Wk0xMiAxNS40Mjg2" +
                "QzEzLjg5MzYgMTUuNDI4NiAxNS40Mjg2IDEzLjg5MzUgMTUuNDI4NiAxMkMxNS40Mjg2IDEwLjEwNjUgMTMuODkzNiA4" +
                "LjU3MTQzIDEyIDguNTcxNDNDMTAuMTA2NSA4LjU3MTQzIDguNTcxNDMgMTAuMTA2NSA4LjU3MTQzIDEyQzguNTcxNDMg" +
                "MTMuODkzNSAxMC4xMDY1IDE1LjQyODYgMTIgMTUuNDI4NloiIGZpbGw9IiM5QUE4QkMiLz4KPC9zdmc+Cg==",
            "Robot" =>
                "PHN2ZyB3aWR0aD0iMjQiIGhlaWdodD0iMjQiIHZpZXdCb3g9IjAgMCAyNCAyNCIgZmlsbD0ibm9uZSIgeG1sbnM9Imh0" +
                "dHA6Ly93d3cudzMub3JnLzIwMDAvc3ZnIj4KPHBhdGggZmlsbC1ydWxlPSJldmVub2RkIiBjbGlwLXJ1bGU9ImV2ZW5v" +
                "ZGQiIGQ9Ik0xMS4zNjA0IDRDMTEuMTQ1MiA0IDEwLjk1NDEgNC4xMzc3MiAxMC44ODYgNC4zNDE4OUwxMC4yMTk0IDYu" +
                "MzQxODlDMTAuMTExNCA2LjY2NTY1IDEwLjM1MjQgNyAxMC42OTM3IDdIMTMuMzA2M0MxMy42NDc2IDcgMTMuODg4NiA2" +
                "LjY2NTY1IDEzLjc4MDYgNi4zNDE4OUwxMy4xMTQgNC4zNDE4OUMxMy4wNDU5IDQuMTM3NzIgMTIuODU0OCA0IDEyLjYz" +
                "OTYgNEgxMS4zNjA0Wk0xNC42IDhDMTQuODIwOSA4IDE1LjAwMSA4LjE3OTIgMTQuOTkwNCA4LjM5OTg1QzE0Ljk2NTQg" +
                "OC45MTk1IDE0Ljg5MTcgOS40MzAyNyAxNC43NzE2IDkuOTEzNDJDMTQuNjIwOSAxMC41MiAxNC4zOTk5IDExLjA3MTIg" +
                "MTQuMTIxMyAxMS41MzU1QzEzLjg0MjcgMTEuOTk5OCAxMy41MTIgMTIuMzY4MSAxMy4xNDgxIDEyLjYxOTRDMTIuNzg0" +
                "MSAxMi44NzA3IDEyLjM5NCAxMyAxMiAxM0MxMS42MDYgMTMgMTEuMjE1OSAxMi44NzA3IDEwLjg1MTkgMTIuNjE5NEMx" +
                "MC40ODggMTIuMzY4MSAxMC4xNTczIDExLjk5OTggOS44Nzg2OCAxMS41MzU1QzkuNjAwMSAxMS4wNzEyIDkuMzc5MTMg" +
                "MTAuNTIgOS4yMjgzNiA5LjkxMzQyQzkuMTA4MjkgOS40MzAyNyA5LjAzNDYyIDguOTE5NSA5LjAwOTYxIDguMzk5ODVD" +
                "OC45OTg5OSA4LjE3OTIgOS4xNzkwOSA4IDkuNCA4TDEyIDhIMTQuNlpNMTAuNCAxN0MxMC4xNzkxIDE3IDkuOTk4MSAx" +
                "Ni44MjA2IDEwLjAxNzggMTYuNjAwNUMxMC4wNDA4IDE2LjM0MzkgMTAuMDg1OSAxNi4wOTIyIDEwLjE1MjIgMTUuODUx" +
                "OUMxMC4yNTI3IDE1LjQ4OCAxMC40MDAxIDE1LjE1NzMgMTAuNTg1OCAxNC44Nzg3QzEwLjc3MTUgMTQuNjAwMSAxMC45" +
                "OTIgMTQuMzc5MSAxMS4yMzQ2IDE0LjIyODRDMTEuNDc3MyAxNC4wNzc2IDExLjczNzQgMTQgMTIgMTRDMTIuMjYyNiAx" +
                "NCAxMi41MjI3IDE0LjA3NzYgMTIuNzY1NCAxNC4yMjg0QzEzLjAwOCAxNC4zNzkxIDEzLjIyODUgMTQuNjAwMSAxMy40" +
                "MTQyIDE0Ljg3ODdDMTMuNTk5OSAxNS4xNTczIDEzLjc0NzIgMTUuNDg4IDEzLjg0NzggMTUuODUxOUMxMy45MTQxIDE2" +
                "LjA5MjIgMTMuOTU5MiAxNi4zNDM5IDEzLjk4MjIgMTYuNjAwNUMxNC4wMDE5IDE2LjgyMDYgMTMuODIwOSAxNyAxMy42" +
                "IDE3SDEyTDEwLjQgMTdaTTguMDMwMDggMTkuNjAxNUM3Ljk5Njc3IDE5LjgxOTkgOC4xNzkwOSAyMCA4LjQgMjBIOS41" +
                "SDEwLjZDMTAuODIwOSAyMCAxMS4wMDMyIDE5LjgxOTkgMTAuOTY5OSAxOS42MDE1QzEwLjk1MDggMTkuNDc2MiAxMC45" +
                "MjI3IDE5LjM1MzMgMTAuODg1OCAxOS4yMzQ2QzEwLjgxMDQgMTguOTkyIDEwLjY5OTkgMTguNzcxNSAxMC41NjA3IDE4" +
                "LjU4NThDMTAuNDIxNCAxOC40MDAxIDEwLjI1NiAxOC4yNTI4IDEwLjA3NCAxOC4xNTIyQzkuODkyMDQgMTguMDUxNyA5" +
                "LjY5Njk4IDE4IDkuNSAxOEM5LjMwMzAyIDE4IDkuMTA3OTYgMTguMDUxNyA4LjkyNTk3IDE4LjE1MjJDOC43NDM5OSAx" +
                "OC4yNTI4IDguNTc4NjMgMTguNDAwMSA4LjQzOTM0IDE4LjU4NThDOC4zMDAwNSAxOC43NzE1IDguMTg5NTYgMTguOTky" +
                "IDguMTE0MTggMTkuMjM0NkM4LjA3NzMgMTkuMzUzMyA4LjA0OTE4IDE5LjQ3NjIgOC4wMzAwOCAxOS42MDE1Wk0xMy40" +
                "IDIwQzEzLjE3OTEgMjAgMTIuOTk2OCAxOS44MTk5IDEzLjAzMDEgMTkuNjAxNUMxMy4wNDkyIDE5LjQ3NjIgMTMuMDc3" +
                "MyAxOS4zNTMzIDEzLjExNDIgMTkuMjM0NkMxMy4xODk2IDE4Ljk5MiAxMy4zMDAxIDE4Ljc3MTUgMTMuNDM5MyAxOC41" +
                "ODU4QzEzLjU3ODYgMTguNDAwMSAxMy43NDQgMTguMjUyOCAxMy45MjYgMTguMTUyMkMxNC4xMDggMTguMDUxNyAxNC4z" +
                "MDMgMTggMTQuNSAxOEMxNC42OTcgMTggMTQuODkyIDE4LjA1MTcgMTUuMDc0IDE4LjE1MjJDMTUuMjU2IDE4LjI1Mjgg" +
                "MTUuNDIxNCAxOC40MDAxIDE1LjU2MDcgMTguNTg1OEMxNS42OTk5IDE4Ljc3MTUgMTUuODEwNCAxOC45OTIgMTUuODg1" +
                "OCAxOS4yMzQ2QzE1LjkyMjcgMTkuMzUzMyAxNS45NTA4IDE5LjQ3NjIgMTUuOTY5OSAxOS42MDE1QzE2LjAwMzIgMTku" +
                "ODE5OSAxNS44MjA5IDIwIDE1LjYgMjBIMTQuNUgxMy40Wk04LjEwODQ3IDkuNDg4MDlDOC4zNzgwMyA5LjQyODE5IDgu" +
                "NTQ4IDkuMTYxMSA4LjQ4ODA5IDguODkxNTNDOC40MjgxOSA4LjYyMTk3IDguMTYxMSA4LjQ1MiA3Ljg5MTUzIDguNTEx" +
                "OTFDNi45MjYyNSA4LjcyNjQxIDUuNSAxMC4wMDExIDUuNSAxM0M1LjUgMTMuMjc2MSA1LjcyMzg2IDEzLjUgNiAxMy41" +
                "QzYuMjc2MTQgMTMuNSA2LjUgMTMuMjc2MSA2LjUgMTNDNi41IDEwLjMxIDcuNzQwNDIgOS41Njk4OCA4LjEwODQ3IDku" +
                "NDg4MDlaTTE1LjUxMTkgOC44OTE1M0MxNS40NTIgOS4xNjExIDE1LjYyMiA5LjQyODE5IDE1Ljg5MTUgOS40ODgwOUMx" +
                "Ni4yNTk2IDkuNTY5ODggMTcuNSAxMC4zMSAxNy41IDEzQzE3LjUgMTMuMjc2MSAxNy43MjM5IDEzLjUgMTggMTMuNUMx" +
                "OC4yNzYxIDEzLjUgMTguNSAxMy4yNzYxIDE4LjUgMTNDMTguNSAxMC4wMDExIDE3LjA3MzggOC43MjY0MSAxNi4xMDg1" +
                "IDguNTExOTFDMTUuODM4OSA4LjQ1MiAxNS41NzE4IDguNjIxOTcgMTUuNTExOSA4Ljg5MTUzWiIgZmlsbD0iIzlBQThC" +
                "QyIvPgo8L3N2Zz4K",
            _ => throw new ArgumentOutOfRangeException(nameof(iconName), iconName, null)
        };
    }

    /// <summary>
    /// Builds the JSON stored in an icon cell, with data as an SVG data URI plus name and type.
    /// fileName and body are inserted verbatim, so they must contain no characters that need JSON
    /// escaping; the base64 text and the three keys contain none.
    /// </summary>
    private string GetIconData(string fileName, string body)
    {
        return $"{{" +
               $"\"data\":\"data:image/svg+xml;base64,{body}\"," +
               $"\"name\":\"{fileName}.svg\"," +
               $"\"type\":\"image/svg+xml\"}}";
    }
}
