/*
 * Converts the old dynamic-table model into data sets in one database transaction. Up copies each
 * old tag into a DataSetTag, keyed by its old id in _tagsCache. It then pages through the old
 * tables 20 at a time and builds a DataSet entity with fields for each table that has none yet.
 * After saving those entities, it creates one physical table per new DataSet and copies the old
 * cell rows into it as batched inserts. Stage 2 records the new DataSet ids in _createdDataSets,
 * and stage 3 uses only those ids, so the stages must run in this order. Down drops the physical
 * tables and removes the DataSets and any tags left without one.
 */
using FluentMigrator;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Persistence.Configuration;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Application.DTOs.Common.Converters;

namespace WelveLia.Migrations.DataSet;

using DataSet = WelveLia.Domain.ProcessModeling.Entities.DataSets.DataSet;

[Migration(3)]
public partial class DynamicTableToDataSetsMigration : Migration
{
    /// <summary>
    /// Shared EF context: Up's transaction, the entities tracked in stage 2 and every raw SQL
    /// statement all go through it.
    /// </summary>
    private readonly PSDatabaseContext _dbContext;
    private readonly ILogger<DynamicTableToDataSetsMigration> _logger;
    /// <summary>
    /// Maps a DataSetField data type to a database column type string; CreatePhysicalTable,
    /// CreateSurrogatePk, GetDefaultValue and ConvertValue all branch on its upper-cased result
    /// (INT, DECIMAL..., TEXT, BOOLEAN).
    /// </summary>
    private readonly IDataTypeMapper _dataTypeMapper;
    private readonly ISqlDialect _dialect;
    /// <summary>
    /// Maps an old DynamicTableTag id to the DataSetTag that stands for it. The tag is either one
    /// already in the database with the same name or a new one. Filled in stage 1 and read by
    /// CreateDataSetStructure.
    /// </summary>
    private readonly Dictionary<int, DataSetTag> _tagsCache = new();
    /// <summary>
    /// Physical table names created in stage 3; used only for the final count in the log.
    /// </summary>
    private readonly List<string> _createdTables = new();
    /// <summary>
    /// Ids of the DataSets added in stage 2. Stage 3 builds tables only for these, so DataSets that
    /// already existed get no new table.
    /// </summary>
    private readonly List<Guid> _createdDataSets = new();

    public DynamicTableToDataSetsMigration(
        PSDatabaseContext dbContext,
        ILogger<DynamicTableToDataSetsMigration> logger,
        IDataTypeMapper dataTypeMapper,
        ISqlDialect dialect)
    {
        _dbContext = dbContext;
        _logger = logger;
        _dataTypeMapper = dataTypeMapper;
        _dialect = dialect;
    }

    /// <summary>
    /// Every stage runs inside one explicit transaction. A failure anywhere, including inside a raw
    /// CREATE TABLE or INSERT, rolls back the tags, DataSets and tables together before the
    /// exception is rethrown.
    /// </summary>
    public override void Up()
    {
        using var transaction = _dbContext.Database.BeginTransaction();
        try
        {
            _logger.LogInformation("Начало полной миграции DynamicTable -> DataSet в одной транзакции");
            // Этап 1: Миграция тегов
            MigrateTagsSync();
            // Needs _tagsCache from stage 1 to attach tags to each new DataSet.
            CreateDataSetStructuresSync();
            // Persists the tags and DataSets before the raw SQL stage. The physical tables are
            // then created next to rows already written in the same transaction.
            _dbContext.SaveChanges();
            // The copied tags keep their old ids: the identity goes on after the greatest, so a tag added later gets a free one.
            _dbContext.Database.ExecuteSqlRaw(@"SELECT setval(pg_get_serial_sequence('""BusinessKit"".""DataSetTags""', 'Id'), (SELECT MAX(""Id"") FROM ""BusinessKit"".""DataSetTags""))");
            // Этап 3: Создание физических таблиц и миграция данных
            CreateTablesAndMigrateDataSync();
            // Reached only when all three stages finish. Otherwise the catch below undoes
            // everything.
            transaction.Commit();
            _logger.LogInformation("Полная миграция DynamicTable -> DataSet завершена успешно");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка во время миграции. Откат транзакции.");
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Stage 1. For each old tag, reuses a DataSetTag with the same name if the database has one,
    /// or else adds a new one with the old id, name and IsRequired flag. Either way the old id is
    /// mapped to it in _tagsCache.
    /// </summary>
    private void MigrateTagsSync()
    {
        _logger.LogInformation("Этап 1/3: Миграция тегов");

        // AsNoTracking: the old tags are only read, so they are not tracked beside the new
        // entities.
        var dynamicTableTags = _dbContext.Set<DynamicTableTag>().AsNoTracking().ToList();

        foreach (var tag in dynamicTableTags)
        {
            // This lookup queries the database, not the entities added earlier in this loop.
            var dataSetTag = _dbContext.Set<DataSetTag>()
                .FirstOrDefault(dst => dst.Name == tag.Name);

            if (dataSetTag == null)
            {
                dataSetTag = new DataSetTag
                {
                    Id = tag.Id,
                    Name = tag.Name,
                    IsRequired = tag.IsRequired,
                    DataSets = new List<Domain.ProcessModeling.Entities.DataSets.DataSet>()
                };
                _dbContext.Set<DataSetTag>().Add(dataSetTag);
            }

            // Cached under the old id, because the table-to-tag rows loaded in
            // LoadDynamicTableBatch carry old tag ids.
            _tagsCache[tag.Id] = dataSetTag;
        }

        _logger.LogInformation("Этап 1/3 завершен. Обработано тегов: {Count}", dynamicTableTags.Count);
    }

    /// <summary>
    /// Stage 2. Uses keyset paging over the old tables: each batch holds the next 20 ids greater
    /// than lastId. The loop ends when a batch comes back empty. Tables whose id already belongs to
    /// a DataSet are skipped.
    /// </summary>
    private void CreateDataSetStructuresSync()
    {
        _logger.LogInformation("Этап 2/3: Создание структур DataSet");

        // Guid.Empty is the starting cursor, so the first batch begins at the smallest id greater
        // than it.
        var lastId = Guid.Empty;
        var dataSetsCreated = 0;
        var batchNumber = 0;

        while (true)
        {
            batchNumber++;
            _logger.LogInformation("Обработка батча #{BatchNumber}, начиная с ID: {LastId}", batchNumber, lastId);

            var dynamicTables = LoadDynamicTableBatch(lastId, 20);
            if (!dynamicTables.Any())
                break;

            _logger.LogInformation("Батч #{BatchNumber} содержит {Count} DynamicTable", batchNumber, dynamicTables.Count);

            foreach (var dynamicTableData in dynamicTables)
            {
                _logger.LogInformation("Обработка DynamicTable: {Id} ({Name})", dynamicTableData.Id, dynamicTableData.Name);

                var existingDataSet = _dbContext.DataSets.AsNoTracking()
                    .FirstOrDefault(ds => ds.Id == dynamicTableData.Id);

                // A DataSet reuses its source table's Id. That is what lets this check,
                // MigrateDataForDataSet and Down match the two models by id.
                if (existingDataSet == null)
                {
                    var dataSet = CreateDataSetStructure(dynamicTableData);
                    _dbContext.DataSets.Add(dataSet);
                    // Only DataSets added here go into stage 3.
                    _createdDataSets.Add(dataSet.Id);
                    _logger.LogDebug("Создан DataSet: {Id} ({Name})", dataSet.Id, dataSet.Name);
                }
            }

            // Moves the cursor to the last id of this batch. This works because
            // LoadDynamicTableBatch orders by Id.
            lastId = dynamicTables.Last().Id;
            // Adds the whole batch size, including tables skipped above because a DataSet already
            // existed.
            dataSetsCreated += dynamicTables.Count;
            _logger.LogInformation("Батч #{BatchNumber} завершен. Обработано в батче: {BatchCount}, всего: {TotalCount}",
               batchNumber, dynamicTables.Count, dataSetsCreated);
        }

        _logger.LogInformation("Этап 2/3 завершен. Создано DataSet: {Count}", dataSetsCreated);
    }


    /// <summary>
    /// Stage 3. Reads the DataSets added in stage 2 from the context's Local view, which still
    /// holds them with their Fields after SaveChanges. For each one it creates the physical table
    /// and then copies that table's rows.
    /// </summary>
    private void CreateTablesAndMigrateDataSync()
    {
        _logger.LogInformation("Этап 3/3: Создание физических таблиц и миграция данных");
        var createdDataSets = _dbContext.DataSets.Local
            .Where(ds => _createdDataSets.Contains(ds.Id))
            .ToList();

        foreach (var operatedDataSet in createdDataSets)
        {
            try
            {
                _logger.LogInformation("Создание таблицы для DataSet: {Id} ({Name})", operatedDataSet.Id, operatedDataSet.Name);
                var tableName = CreatePhysicalTable(operatedDataSet);
                _createdTables.Add(tableName);

                _logger.LogInformation("Таблица создана для DataSet: {Id}. Начало миграции данных", operatedDataSet.Id);
                MigrateDataForDataSet(operatedDataSet, tableName);
                _logger.LogInformation("Миграция данных завершена для DataSet: {Id}", operatedDataSet.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при создании таблицы/миграции данных для DataSet {DataSetId}: {Error}",
                    operatedDataSet.Id, ex.Message);
                // Rethrown, so one failing DataSet stops the loop and Up rolls back the whole
                // migration.
                throw;
            }
        }

        _logger.LogInformation("Этап 3/3 завершен. Создано физических таблиц: {Count}", _createdTables.Count);
    }

    /// <summary>
    /// Builds and runs a CREATE TABLE named dataset_{DataSet Id} in the Catalogs schema. It has one
    /// column per field, ordered by DisplayOrder. BuildBatchInsertSql uses the same order, so the
    /// insert values line up with the columns.
    /// </summary>
    private string CreatePhysicalTable(DataSet dataSet)
    {
        var tableName = $"dataset_{dataSet.Id}";

        var createTableSql = $"CREATE TABLE \"{SchemaNames.Catalogs}\".\"{tableName}\" (";

        var columns = new List<string>();

        // Each column definition is "name type constraints". The type comes from the mapper, e.g.
        // a field mapped to INT gives "\"Age\" INT  NOT NULL" when required.
        foreach (var field in dataSet.Fields.OrderBy(f => f.DisplayOrder))
        {
            var columnType = _dataTypeMapper.MapToDatabaseType(field.DataType);
            var columnDef = "";

            // The key column gets a named PRIMARY KEY constraint, and the NOT NULL and UNIQUE
            // flags are not added to it.
            if (field.IsPrimaryKey)
            {
                var pkName = SqlBuilderHelper.GenerateConstraintName("PK", tableName);
                columnDef += $"CONSTRAINT {_dialect.QuoteIdentifier(pkName)} PRIMARY KEY";
            }
            else
            {
                // PK никогда не NOT NULL
                if (field.IsRequired)
                    columnDef += " NOT NULL";

                if (field.IsUnique)
                    columnDef += " UNIQUE";
            }

            // Embedded double quotes are doubled so the name stays one quoted identifier, e.g. a"b
            // becomes "a""b".
            var columnName = field.Name?.Replace("\"", "\"\"");
            columns.Add($"\"{columnName}\" {columnType} {columnDef}");
        }

        // Column definitions are joined with ",\n" and the statement closed, giving CREATE TABLE
        // "schema"."dataset_<id>" (col1,\ncol2);
        createTableSql += string.Join(",\n", columns);
        createTableSql += ");";

        _dbContext.Database.ExecuteSqlRaw(createTableSql);

        return tableName;
    }

    /// <summary>
    /// Copies one old table's cells into its new physical table. Cells are grouped into rows by
    /// RowIndex. Each row is resolved into values by alias through CreateRowData, and the rows are
    /// sent in inserts of up to 500. The source table is found by the DataSet's Id, and First
    /// throws if it is missing.
    /// </summary>
    private void MigrateDataForDataSet(DataSet dataSet, string tableName)
    {
        _logger.LogInformation("Начало миграции данных для DataSet: {Id}", dataSet.Id);
        // 1. Получаем DynamicTable
        var dynamicTable = _dbContext.DynamicTables
            .Include(x => x.DynamicFields)
            .First(x => x.Id == dataSet.Id);

        // 2. Получаем все поля DynamicTable
        var fieldIds = dynamicTable.DynamicFields.Select(f => f.Id).ToList();

        // 3. Получаем ВСЕ ячейки одним запросом (BulkLoad)
        var allCells = _dbContext.DynamicCells
            .AsNoTracking()
            .Where(dc => fieldIds.Contains(dc.DynamicFieldId))
            .ToList();

        // A table with no cells gets its physical table but no insert.
        if (allCells.Count == 0)
        {
            _logger.LogInformation("Нет данных для миграции в DataSet {DataSetId}", dataSet.Id);
            return;
        }

        // Loaded once per DataSet and passed down, so the bound-field lookups can resolve table
        // membership and relationship chains without reloading them for each row.
        var allTables = PreloadTablesData();
        var modelRelationships = PreloadModelRelationships();

        // 3. Группируем данные по строкам
        var rowGroups = allCells
            .GroupBy(c => c.RowIndex)
            .ToList();

        // Every distinct RowIndex among the cells becomes one inserted row.
        _logger.LogInformation("Миграция {RowCount} строк данных для DataSet {DataSetId}",
            rowGroups.Count, dataSet.Id);

        // 4. Обрабатываем данные пакетами (по 500 строк)
        var batches = rowGroups
            .Select((rowGroup, index) => new { rowGroup, index })
            .GroupBy(x => x.index / 500) // Пакеты по 500 строк
            .Select(g => g.Select(x => x.rowGroup).ToList())
            .ToList();
        // Holds every key value already used in this DataSet across all batches.
        // NormalizePrimaryKeyValue checks it to avoid duplicate primary keys, comparing by the
        // ordinal string form.
        var usedPrimaryKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var batch in batches)
        {
            // Per-batch key set. Keys added to it are also added to usedPrimaryKeys.
            var batchPkSet = new HashSet<string>(StringComparer.Ordinal);
            // Rows are numbered 0, 1, 2... in grouping order and split by index / 500. For
            // example, 1200 rows give batches of 500, 500 and 200.
            var batchSql = BuildBatchInsertSql(dataSet, batch, tableName, allTables, modelRelationships, usedPrimaryKeys, batchPkSet);
            // An empty string comes back only for an empty batch, which the grouping above never
            // produces.
            if (!string.IsNullOrEmpty(batchSql.Item1))
            {
                _dbContext.Database.ExecuteSqlRaw(batchSql.Item1, batchSql.Item2);
            }
        }

        _logger.LogInformation("Завершена миграция данных для DataSet: {Id}", dataSet.Id);
    }

    /// <summary>
    /// Returns a key value that is non-empty and not yet used in this DataSet. A null, DBNull or
    /// whitespace value is first replaced by a surrogate. The result is then regenerated, with a
    /// growing salt, while its string form is empty or already seen. Finally it is recorded as
    /// used.
    /// </summary>
    private object? NormalizePrimaryKeyValue(
        DataSetField pkField,
        object? currentValue,
        uint rowIndex,
        HashSet<string> usedPrimaryKeys,
        HashSet<string> batchPkSet)
    {
        // Нормализуем к строке для проверки дублей
        string ToKey(object? v)
        {
            // The string form is the duplicate test, so the int 5 and the string "5" count as the
            // same key.
            if (v is null or DBNull) return string.Empty;
            // на тот случай, если вдруг PK окажется числом
            return v.ToString() ?? string.Empty;
        }

        // 1) если null — просто генерим суррогат
        var pkValue = currentValue;
        if (pkValue is null or DBNull || IsReallyEmptyString(pkValue))
        {
            pkValue = CreateSurrogatePk(pkField, rowIndex);
        }

        // 2) если дубль — перегенерим (до нескольких попыток)
        var keyStr = ToKey(pkValue);
        var attempts = 0;

        // For example, a second row whose key is "A1" is found in usedPrimaryKeys. It gets
        // CreateSurrogatePk with salt 1, then 2, and so on, until a value not yet seen appears.
        while (string.IsNullOrEmpty(keyStr) || batchPkSet.Contains(keyStr) || usedPrimaryKeys.Contains(keyStr))
        {
            pkValue = CreateSurrogatePk(pkField, rowIndex, attempts + 1);
            keyStr = ToKey(pkValue);

            attempts++;
            // Stops after 1000 regenerations with an InvalidOperationException, which aborts the
            // whole migration.
            if (attempts > 1000)
                throw new InvalidOperationException($"Не удалось сгенерировать уникальный PK для поля '{pkField.Name}'");
        }

        // Recording the key here is what makes later rows and later batches treat it as taken.
        batchPkSet.Add(keyStr);
        usedPrimaryKeys.Add(keyStr);

        return pkValue;
    }

    /// <summary>
    /// Builds a fallback key that matches the column type. INT and INTEGER get a non-negative
    /// number from the hash. DECIMAL types get that number plus a fraction in thousandths. Anything
    /// else gets the text "&lt;32 hex digits&gt;-&lt;rowIndex&gt;-&lt;salt&gt;".
    /// </summary>
    private object CreateSurrogatePk(DataSetField pkField, uint rowIndex, int salt = 0)
    {
        var dbType = _dataTypeMapper.MapToDatabaseType(pkField.DataType).ToUpperInvariant();

        var g = Guid.NewGuid();
        // Mixes a fresh Guid's hash with the row index and the salt. << binds tighter than ^, so
        // this is hash ^ (rowIndex << 1) ^ salt. Different salts therefore give different values
        // even within one row.
        var hash = g.GetHashCode() ^ (int)rowIndex << 1 ^ salt;

        // В датасете БД-типы: TEXT, INT, DECIMAL(...) и т.д.
        if (dbType == "INT" || dbType == "INTEGER")
        {
            var val = Math.Abs(hash);
            if (val == int.MinValue) val = int.MaxValue;
            return val;
        }

        if (dbType.StartsWith("DECIMAL"))
        {
            var v = Math.Abs(hash);
            // добавим дробную часть, чтобы не было ровно 0 при ToDecimal
            var frac = (decimal)(Math.Abs(Guid.NewGuid().GetHashCode()) % 1000) / 1000m;
            return (decimal)v + frac;
        }

        // по умолчанию строка (TEXT/VARCHAR)
        // используем Guid + rowIndex + salt, чтобы уникальность была гарантирована
        return $"{g:N}-{rowIndex}-{salt}";
    }


    /// <summary>
    /// Maps every old table id to the ids of its fields. ColumnInSameTable and the cross-table walk
    /// in GetValueFromBindedFieldSync use it to tell which table a field belongs to.
    /// </summary>
    private Dictionary<Guid, IEnumerable<Guid>> PreloadTablesData()
    {
        return _dbContext.DynamicTables
            .AsNoTracking()
            .Include(dt => dt.DynamicFields)
            .ToDictionary(
                dt => dt.Id,
                dt => dt.DynamicFields.Select(df => df.Id).AsEnumerable()
            );
    }

    /// <summary>
    /// All model relationships with both ends and their bound fields loaded.
    /// GetValueFromBindedFieldSync searches this list by RightFieldId.
    /// </summary>
    private List<ModelRelationship> PreloadModelRelationships()
    {
        return _dbContext.ModelRelationships
            .AsNoTracking()
            .Include(mr => mr.LeftField)
            .Include(mr => mr.RightField)
            .Include(mr => mr.BindedFields)
            .ToList();
    }

    /// <summary>
    /// Turns one batch of cell rows into a single parameterised insert through InsertQueryBuilder
    /// and returns its SQL and parameters. Each value is resolved by field alias, converted to the
    /// column type, replaced by a default where needed, and for the key column made unique.
    /// </summary>
    private (string, List<DbParameter>) BuildBatchInsertSql(DataSet dataSet,
       List<IGrouping<uint, DynamicCell>> rowGroups,
       string tableName,
       Dictionary<Guid, IEnumerable<Guid>> allTables,
       List<ModelRelationship> modelRelationships,
        HashSet<string> usedPrimaryKeys,
        HashSet<string> batchPkSet)
    {
        if (!rowGroups.Any()) return (string.Empty, new());

        // Same DisplayOrder ordering as CreatePhysicalTable, so values[i] belongs to the i-th
        // column created there.
        var orderedFields = dataSet.Fields.OrderBy(f => f.DisplayOrder).ToList();
        var pkField = orderedFields.FirstOrDefault(f => f.IsPrimaryKey);
        // pkIndex stays -1 when the DataSet has no key field, so the key branch below never runs.
        var pkIndex = pkField == null ? -1 : orderedFields.FindIndex(f => f.Id == pkField.Id);

        var quotedTableName = $"\"{SchemaNames.Catalogs}\".\"{tableName}\"";
        // Columns are named by field Name, but values are looked up in rowData by Alias.
        var columnNames = orderedFields.Select(f => f.Name).ToArray();
        var insertBuilder = new InsertQueryBuilder(_dialect)
                            .WithTableName(quotedTableName)
                            .Columns(columnNames);

        foreach (var rowGroup in rowGroups)
        {
            var cells = rowGroup.ToList();
            // CreateRowData runs once per row and re-queries the old table each time.
            var rowData = CreateRowData(cells, dataSet, allTables, modelRelationships);
            var values = new object?[orderedFields.Count];
            for (var i = 0; i < orderedFields.Count; i++)
            {
                var field = orderedFields[i];
                // A field missing from rowData gets "" and so follows the empty-value path below.
                var rawValue = rowData.TryGetValue(field.Alias, out var v) ? v : "";
                object? converted;

                // если строка пустая — если поле не обязательное, оставляем null,
                // если поле обязательное, вычисляем значение по умолчанию
                if (rawValue is string s && string.IsNullOrEmpty(s))
                {
                    // An empty value becomes NULL unless the field is required; a required field
                    // gets a type default from GetDefaultValue. For example, a required BOOLEAN
                    // gets false, and a required and unique TEXT gets a new 32-character hex Guid.
                    converted = field.IsRequired
                        ? GetDefaultValue(field, rawValue)
                        : null;
                }
                else
                {
                    var (parsed, ok) = ConvertValue(field, rawValue);
                    // A value that does not convert, e.g. "abc" for an INT column, is replaced by
                    // the same default instead of failing the row.
                    converted = ok ? parsed : GetDefaultValue(field, rawValue);
                }

                // The key column is always made unique by NormalizePrimaryKeyValue. The group key
                // (the RowIndex) is passed so surrogates differ per row.
                if (i == pkIndex)
                {
                    // если null — генерим суррогат
                    converted = NormalizePrimaryKeyValue(pkField!, converted, rowGroup.Key, usedPrimaryKeys, batchPkSet);
                }

                values[i] = converted;
            }

            insertBuilder.Values(values);

        }

        var sql = insertBuilder.Build();
        var parameters = insertBuilder.GetParameters().ToList();

        return (sql, parameters);
    }


    /// <summary>
    /// Builds one row as alias-to-value pairs. A plain field stores its cell value under its own
    /// alias. A field that is the key side of a relationship instead fills the aliases of that
    /// relationship's bound fields with values looked up across tables. A missing key value is then
    /// filled from the row index.
    /// </summary>
    private Dictionary<string, object> CreateRowData(List<DynamicCell> rowCells, DataSet dataSet,
        Dictionary<Guid, IEnumerable<Guid>> allTables, List<ModelRelationship> modelRelationships)
    {
        var rowData = new Dictionary<string, object>();

        // Loads the fields with their key-side relationships and the bound fields of those
        // relationships. The loop below needs that graph.
        var dynamicTable = _dbContext.DynamicTables
            .AsNoTracking()
            .Include(dt => dt.DynamicFields)
            .ThenInclude(df => df.RelationsPKey)
            .ThenInclude(r => r.BindedFields)
            .FirstOrDefault(dt => dt.Id == dataSet.Id);

        // If the old table is not found, an empty dictionary is returned. Every column then takes
        // the empty-value path in BuildBatchInsertSql.
        if (dynamicTable == null)
        {
            _logger.LogWarning("DynamicTable не найдена для DataSet {DataSetId}", dataSet.Id);
            return rowData;
        }

        foreach (var dynamicField in dynamicTable.DynamicFields)
        {
            if (dynamicField == null) continue;

            var dynamicCell = rowCells.FirstOrDefault(c => c.DynamicFieldId == dynamicField.Id);
            if (dynamicCell == null) continue;

            // A null cell value becomes "", which BuildBatchInsertSql treats as empty.
            object value = dynamicCell.Value ?? string.Empty;

            // Обрабатываем bound поля
            if (!dynamicField.RelationsPKey.Any())
            {
                // Fields with no key-side relationship map directly. The fields that have one are
                // skipped by CreateDataSetStructure and never become columns; their data goes only
                // to the bound-field aliases.
                rowData[dynamicField.Alias] = value;
            }
            else
            {
                // Only the first key-side relationship of the field is used.
                var relationship = dynamicField.RelationsPKey.FirstOrDefault();

                if (relationship == null) continue;

                foreach (var bindedField in relationship.BindedFields)
                {
                    if (bindedField == null) continue;

                    // The cell's own value is the lookup key. The bound field's table id is passed
                    // both as the left table and as the bound table.
                    var newValue = GetValueFromBindedFieldSync(allTables, relationship.LeftFieldId,
                        bindedField.DynamicTableId, dynamicCell.Value, bindedField.Id,
                        bindedField.DynamicTableId, modelRelationships);

                    // value is not reset between bound fields. When a lookup returns empty, this
                    // alias gets the previous alias's value, or the raw cell value for the first
                    // one.
                    if (!string.IsNullOrEmpty(newValue))
                        value = newValue;

                    rowData[bindedField.Alias] = value;
                }
            }
        }

        // Добавляем обязательные поля (первичный ключ)
        var primaryKeyField = dataSet.Fields.FirstOrDefault(f => f.IsPrimaryKey);
        if (primaryKeyField != null)
        {
            // Applies when the key field has no value under its alias in this row, or has only an
            // empty one.
            if (!rowData.ContainsKey(primaryKeyField.Alias) || string.IsNullOrEmpty(rowData[primaryKeyField.Alias]?.ToString()))
            {
                // Генерируем уникальное значение для первичного ключа
                var defaultValue = rowCells.FirstOrDefault()?.RowIndex.ToString() ?? Guid.NewGuid().ToString();
                // The row index text is used, e.g. "12" for row 12. A new Guid is used only when
                // the row has no cells. NormalizePrimaryKeyValue still replaces the value later if
                // it turns out to be a duplicate.
                rowData[primaryKeyField.Alias] = defaultValue;
            }
        }

        return rowData;
    }


    /// <summary>
    /// Resolves a bound-field value for a key value. It first finds the first cell of leftFieldId
    /// that holds leftCellValue. If the bound field is in the same table, it returns that field's
    /// cell in the same row. Otherwise it follows a model relationship from the key's table and
    /// recurses with the value found on its right side. It returns "" when nothing matches.
    /// </summary>
    private string GetValueFromBindedFieldSync(
      Dictionary<Guid, IEnumerable<Guid>> allTables,
      Guid leftFieldId,
      Guid leftTableId,
      string leftCellValue,
      Guid bindedFieldId,
      Guid? bindedTableId,
      List<ModelRelationship> modelRelationships)
    {
        // Находим ячейку ключевого поля
        var keyCell = _dbContext.DynamicCells.AsNoTracking()
            .FirstOrDefault(x => x.DynamicFieldId == leftFieldId && x.Value == leftCellValue);

        // Without a matching key cell, no row can be located, so "" is returned.
        if (keyCell == null) return string.Empty;

        // Если поля находятся в одной таблице
        if (ColumnInSameTable(allTables, leftFieldId, bindedFieldId, bindedTableId))
        {
            // The same-row read runs only when a bound table id is given. Otherwise the call falls
            // through and returns "".
            if (bindedTableId.HasValue)
            {
                // Получаем ячейку связанного поля
                var boundedCell = _dbContext.DynamicCells.AsNoTracking()
                    .FirstOrDefault(x => x.DynamicFieldId == bindedFieldId
                                         && x.RowIndex == keyCell.RowIndex);

                if (boundedCell != null)
                {
                    return boundedCell.Value;
                }
            }
        }
        else
        {
            // Поля находятся в разных таблицах - ищем через связи
            var relatedTableFields = allTables[leftTableId];

            // allTables[leftTableId] throws KeyNotFoundException if the id is not a loaded table.
            // Each field of that table is tried in turn as the right end of a relationship.
            foreach (var relatedTableField in relatedTableFields)
            {
                var modelRelationship = modelRelationships.FirstOrDefault(mr =>
                    mr.RightFieldId == relatedTableField);

                if (modelRelationship != null)
                {
                    // Loads the cells of every field of this table in the key cell's row; the
                    // right-field value is picked from these.
                    var relationLeftTableCells = _dbContext.DynamicCells.AsNoTracking()
                        .Where(x => relatedTableFields.Contains(x.DynamicFieldId) && keyCell.RowIndex == x.RowIndex)
                        .ToList();

                    var relationRightTableCells = relationLeftTableCells
                        .Where(x => x.RowIndex == keyCell.RowIndex)
                        .ToList();

                    var rightCellValue = relationRightTableCells
                        .FirstOrDefault(x => modelRelationship.RightFieldId == x.DynamicFieldId)?.Value;

                    // An empty right value means this relationship leads nowhere. The loop then
                    // tries the table's next field.
                    if (!string.IsNullOrEmpty(rightCellValue))
                    {
                        // Recurses one step along the chain, using the relationship's left field
                        // as the new key field and the right-side value as the new key value. This
                        // repeats until a table holding the bound field is reached or nothing
                        // matches.
                        return GetValueFromBindedFieldSync(
                            allTables,
                            modelRelationship.LeftFieldId,
                            modelRelationship.LeftField.DynamicTableId,
                            rightCellValue,
                            bindedFieldId,
                            bindedTableId,
                            modelRelationships);
                    }
                }
            }
        }

        return string.Empty;
    }


    /// <summary>
    /// True when both field ids belong to one table. If tableKey is given, only that table is
    /// checked, and an unknown key gives false. Otherwise any table holding both ids is enough.
    /// </summary>
    private static bool ColumnInSameTable(
        IReadOnlyDictionary<Guid, IEnumerable<Guid>> tables,
        Guid firstFieldId,
        Guid secondFieldId,
        Guid? tableKey = null)
    {
        if (tableKey.HasValue)
        {
            var fields = tables.GetValueOrDefault(tableKey.Value);
            return fields != null &&
                   fields.Contains(firstFieldId) &&
                   fields.Contains(secondFieldId);
        }

        return tables.Any(tKey => tKey.Value.Contains(firstFieldId)
                                     && tKey.Value.Contains(secondFieldId));
    }

    /// <summary>
    /// Loads up to batchSize old tables with ids greater than lastId, in id order, as
    /// DynamicTableData. Three queries are used: the tables, all their fields with the relationship
    /// graph, and their tag links through raw SQL. Fields and tag ids are then attached to each
    /// table.
    /// </summary>
    private List<DynamicTableData> LoadDynamicTableBatch(Guid lastId, int batchSize)
    {
        _logger.LogDebug("Загрузка батча DynamicTable с lastId: {LastId}, размер: {BatchSize}", lastId, batchSize);

        // Первый запрос: только основные данные DynamicTable
        var batch = _dbContext.DynamicTables
            .AsNoTracking()
            .Where(dt => dt.Id.CompareTo(lastId) > 0)
            .OrderBy(dt => dt.Id)
            .Take(batchSize)
            .Select(dt => new DynamicTableData
            {
                Id = dt.Id,
                Name = dt.Name,
                Description = dt.Description,
                IsRequired = dt.IsRequired,
                CreatedBy = dt.CreatedBy,
                PropertyTypeId = dt.PropertyTypeId
            })
            .ToList();

        // An empty list tells CreateDataSetStructuresSync that paging is done.
        if (!batch.Any())
        {
            _logger.LogDebug("Батч пуст, завершение загрузки");
            return new List<DynamicTableData>();
        }

        _logger.LogDebug("Загружено {Count} DynamicTable: {TableNames}",
            batch.Count,
            string.Join(", ", batch.Select(dt => $"{dt.Name}({dt.Id})")));

        var tableIds = batch.Select(dt => dt.Id).ToList();

        _logger.LogDebug("Загрузка полей для {Count} таблиц", tableIds.Count);

        // Второй запрос: загружаем ВСЕ поля для батча таблиц одним запросом
        var allFields = _dbContext.DynamicFields
            .AsNoTracking()
            .Include(df => df.BaseType)                    // Тип данных
            .Include(df => df.RelationsPKey)               // Отношения где поле является PK (primary key relation)
            .ThenInclude(r => r.BindedFields)
            .ThenInclude(bf => bf.BaseType)
            .Include(x => x.RelationsFKey)                 // Отношения где поле является FK (foreign key relation)
            .ThenInclude(r => r.BindedFields)
            .ThenInclude(bf => bf.BaseType)
            .Include(x => x.BindedRelations)               // Словари - привязанные отношения
            .Where(df => tableIds.Contains(df.DynamicTableId))
            .ToList();

        _logger.LogDebug("Загружено {Count} полей", allFields.Count);

        _logger.LogDebug("Загрузка тегов для {Count} таблиц", tableIds.Count);

        // Третий запрос: загружаем ВСЕ связи таблиц с тегами одним запросом
        try
        {
            // Builds an IN list of quoted Guid strings, e.g. '1b...','3c...'. Every id here comes
            // from the query above.
            var tableIdsString = string.Join(",", tableIds.Select(id => $"'{id}'"));
            // The column aliases TableId and TagId match TagRelationData's property names, which
            // is how the raw rows map onto that class.
            var tableTagRelations = _dbContext.Database.SqlQueryRaw<TagRelationData>(
                $@"SELECT dt.""Id"" as TableId, dtt.""Id"" as TagId
                   FROM ""{SchemaNames.BusinessKit}"".""DynamicTables"" dt
                   INNER JOIN ""{SchemaNames.BusinessKit}"".""DynamicTableTagRelationships"" rel ON dt.""Id"" = rel.""DynamicTableId""
                   INNER JOIN ""{SchemaNames.BusinessKit}"".""DynamicTableTags"" dtt ON rel.""DynamicTableTagId"" = dtt.""Id""
                   WHERE dt.""Id"" IN ({tableIdsString})"
            ).ToList();

            _logger.LogDebug("Загружено {Count} связей с тегами", tableTagRelations.Count);

            // Распределяем поля и теги по таблицам
            foreach (var table in batch)
            {
                // Every real field is added first. Those that are the key side of a relationship
                // are marked isForReferenceField, and CreateDataSetStructure later skips them.
                var tableFields = allFields.Where(f => f.DynamicTableId == table.Id).ToList();

                // 1. Основные поля - кастомные поля таблицы (В ВЕРХУ)
                var mainFields = new List<DynamicFieldData>();

                // Добавляем основные поля
                mainFields.AddRange(tableFields.Select(x =>
                new DynamicFieldData
                {
                    Id = x.Id,
                    Name = x.Name,
                    Alias = x.Alias,
                    Description = x.Description,
                    BaseTypeId = x.BaseTypeId,
                    BaseType = x.BaseType,
                    DynamicTableId = x.DynamicTableId,
                    Visible = x.Visible,
                    IsKey = x.IsKey,
                    IsMain = x.IsMain,
                    Priority = x.Priority,
                    IsRequired = x.IsRequired,
                    IsUnique = x.IsUnique,
                    AllowedValues = x.AllowedValues,
                    isReferenceField = false,
                    isForReferenceField = x.RelationsPKey.Any(),
                    DynamicFieldId = x.Id,
                    OldDynamicFieldName = null
                }));

                // 4. Display поля - виртуальные поля из bound полей отношений (ПОСЛЕ обычных)
                // Добавляем bindedFields в конец, чтобы колонки с foreign ключами шли первыми
                    foreach (var field in tableFields)
                    {
                        // Проверяем RelationsPKey - где текущее поле является главным (PKey)
                        foreach (var relationship in field.RelationsPKey)
                        {
                            foreach (var bindedField in relationship.BindedFields)
                            {
                                // Each bound field of each key-side relationship becomes an extra
                                // display field appended after the real ones. This is how a
                                // relationship's bound values get their own DataSet columns.
                                var displayField = CreateVirtualDisplayField(field, bindedField);
                                mainFields.Add(displayField);

                                _logger.LogDebug("Создано display поле {DisplayFieldName} для связи {FieldName} -> {BindedFieldName}",
                                    displayField.Name, field.Name, bindedField.Name);
                            }
                        }
                    }

                // Replaces the empty Fields list that DynamicTableData starts with.
                table.Fields = mainFields;

                // Добавляем теги
                table.TagIds = tableTagRelations
                    .Where(tr => tr.TableId == table.Id)
                    .Select(tr => tr.TagId)
                    .ToList();
            }
        }
        catch (Exception ex)
        {
            // A failure in the tag query or in the assembly above is logged with the batch's ids
            // and rethrown, which ends the migration.
            _logger.LogError(ex, "Ошибка при загрузке тегов для таблиц: {TableIds}", string.Join(", ", tableIds.Select(id => id.ToString())));
            throw;
        }

        return batch;
    }

    /// <summary>
    /// Создает виртуальное поле для отображения bound значений
    /// </summary>
    private static DynamicFieldData CreateVirtualDisplayField(DynamicField sourceField, DynamicField bindedField)
    {
        // The display field gets a fresh Id. Its real origin is kept in DynamicFieldId, and
        // OldDynamicFieldName records the source field's name. Because the Id is new, no cell
        // refers to it, so CreateDataSetStructure finds no cells for it and keeps the type from
        // the bound field's BaseType. It shares the source field's Priority, so it sorts beside it
        // by DisplayOrder.
        return new DynamicFieldData
        {
            Id = Guid.NewGuid(),
            Name = bindedField.Name,
            Alias = bindedField.Alias, // Используем алиас привязанного поля
            Description = "",
            BaseType = bindedField.BaseType,
            BaseTypeId = bindedField.BaseTypeId,
            DynamicTableId = sourceField.DynamicTableId,
            IsKey = false,
            IsMain = false,
            IsRequired = false,
            IsUnique = false,
            Priority = sourceField.Priority, // Ставим после основного поля
            Visible = true,
            AllowedValues = bindedField.AllowedValues,
            OldDynamicFieldName = sourceField.Name,
            isReferenceField = true,
            DynamicFieldId = bindedField.Id,
        };
    }

    /// <summary>
    /// Builds an unsaved DataSet with the same Id and basic data as the old table. Tags are taken
    /// from _tagsCache, and one DataSetField is created per non-skipped field. Each field's type is
    /// then checked against the stored cells: if any cell fails to convert, the field falls back to
    /// text.
    /// </summary>
    private DataSet CreateDataSetStructure(DynamicTableData dynamicTableData)
    {
        _logger.LogDebug("Создание структуры DataSet для: {Id} ({Name}) с {FieldCount} полями и {TagCount} тегами",
            dynamicTableData.Id, dynamicTableData.Name, dynamicTableData.Fields.Count, dynamicTableData.TagIds.Count);

        // The old table's IsRequired becomes IsTemplateTable.
        var dataSet = new DataSet
        {
            Id = dynamicTableData.Id,
            Name = dynamicTableData.Name,
            Description = dynamicTableData.Description,
            IsTemplateTable = dynamicTableData.IsRequired,
            CreatedBy = dynamicTableData.CreatedBy,
            PropertyTypeId = dynamicTableData.PropertyTypeId,
            Tags = new List<DataSetTag>(),
            Fields = new List<DataSetField>()
        };
        // Tag ids not found in the cache are skipped silently.
        foreach (var tagId in dynamicTableData.TagIds)
        {
            if (_tagsCache.TryGetValue(tagId, out var dataSetTag))
            {
                dataSet.Tags.Add(dataSetTag);
            }
        }

        // Создаем поля
        var hasAnyMainField = dynamicTableData.Fields.Any(df => df.IsMain);
        // Names and aliases must be unique within one DataSet, ignoring case. "Name" followed by
        // "name" gives "name_1" for the second one.
        var usedFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var usedFieldAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var fieldIds = dynamicTableData.Fields.Select(f => f.Id).ToList();
        // All cells of this table's fields are loaded once; the per-field filter below runs in
        // memory.
        var allCells = _dbContext.DynamicCells
            .AsNoTracking()
            .Where(dc => fieldIds.Contains(dc.DynamicFieldId))
            .ToList();

        foreach (var dynamicField in dynamicTableData.Fields)
        {
            // These are the key-side relationship fields; their values are carried by the display
            // fields appended after them.
            if (dynamicField.isForReferenceField)
                continue; // Пропускаем поля, которые не должны отображаться

            // Обеспечиваем уникальность имени поля
            var originalName = dynamicField.Name;
            var uniqueName = GenerateUniqueValue(originalName, usedFieldNames);

            if (uniqueName != originalName)
            {
                _logger.LogWarning("Поле с именем '{OriginalName}' уже существует в DataSet {DataSetId}. Переименовано в '{UniqueName}'",
                    originalName, dynamicTableData.Id, uniqueName);
            }

            usedFieldNames.Add(uniqueName);

            // Обеспечиваем уникальность алиаса поля
            var originalAlias = dynamicField.Alias;
            var uniqueAlias = GenerateUniqueValue(originalAlias, usedFieldAliases);

            if (uniqueAlias != originalAlias)
            {
                _logger.LogWarning("Поле с алиасом '{OriginalAlias}' уже существует в DataSet {DataSetId}. Переименовано в '{UniqueAlias}'",
                    originalAlias, dynamicTableData.Id, uniqueAlias);
            }

            usedFieldAliases.Add(uniqueAlias);

            var dataSetFieldType = MapDataSetFieldType.MapBaseTypeToDataSetFieldType(dynamicField.BaseType);

            // A key field is always required and unique. IsMain parses as (no main field && IsKey)
            // || IsMain, so the key field becomes main only when the table marked none.
            var field = new DataSetField
            {
                Id = dynamicField.Id,
                Name = uniqueName,
                Alias = uniqueAlias,
                DataType = dataSetFieldType,
                DataSetId = dataSet.Id,
                IsPrimaryKey = dynamicField.IsKey,
                IsRequired = (dynamicField.IsKey || dynamicField.IsRequired),
                IsUnique = dynamicField.IsKey || dynamicField.IsUnique,
                IsMain = (!hasAnyMainField && dynamicField.IsKey || dynamicField.IsMain),
                DisplayOrder = dynamicField.Priority,
                AllowedValues = dynamicField.AllowedValues,
                OldDynamicFieldName = dynamicField.OldDynamicFieldName
            };

            try
            {
                // Display fields and fields with no cells yield an empty list, so they keep the
                // mapped type.
                var cellsByField = allCells.Where(c => c.DynamicFieldId == dynamicField.Id).ToList();

                // Проверяем, что preferred тип соответствует содержимому
                var mismatch = false;
                if (cellsByField.Any())
                 {
                foreach (var cell in cellsByField)
                {
                    var val = cell.Value;
                    // Every cell must convert. For example, a DECIMAL field holding "1,5" and "2"
                    // passes ("1,5" reads as 1.5), but a single "n/a" switches it to text.
                    var (converted, ok) = ConvertValue(field, val);
                    if (!ok) { mismatch = true; break; }
                }
            }


                if (mismatch)
                {
                    // fallback в текст
                    field.DataType = "text";
                    _logger.LogWarning("Тип колонки изменён на TEXT для поля {FieldName} в DataSet {DataSetId} из-за несовпадения данных с типом {OriginalType}",
                        field.Name, dataSet.Id, _dataTypeMapper.MapToDatabaseType(field.DataType));
                }
            }
            catch (Exception ex)
            {
                // ConvertValue throws for a type it does not handle, and for a JSON value it
                // cannot read. In both cases the field is also set to text.
                _logger.LogWarning(ex, "Не удалось оценить соответствие значений типу для поля {FieldName} в DataSet {DataSetId}. Тип будет TEXT.",
                    field.Name, dataSet.Id);
                field.DataType = "text";
            }


            dataSet.Fields.Add(field);
        }

        _logger.LogDebug("DataSet создан: {Id} ({Name}) с {FieldCount} полями",
            dataSet.Id, dataSet.Name, dataSet.Fields.Count);

        return dataSet;
    }

    /// <summary>
    /// Undoes the migration for every DataSet whose Id matches an existing old table. For each one
    /// it queues a DROP TABLE IF EXISTS for its physical table, then removes those DataSets and the
    /// tags left without any DataSet, and saves.
    /// </summary>
    public override void Down()
    {
        _logger.LogInformation("Откат полной миграции DynamicTable -> DataSet");

        // Удаляем созданные DataSets и связанные таблицы
        var dataSetsToDelete = _dbContext.DataSets.AsNoTracking()
            .Where(ds => _dbContext.DynamicTables.Any(dt => dt.Id == ds.Id))
            .ToList();

        foreach (var dataSet in dataSetsToDelete)
        {
            try
            {
                var tableName = $"dataset_{dataSet.Id}";
                // Builds the same table name as CreatePhysicalTable, so it drops the table Up
                // created for this DataSet.
                Execute.Sql($"DROP TABLE IF EXISTS \"{SchemaNames.Catalogs}\".\"{tableName}\";");
            }
            catch (Exception ex)
            {
                // An error building one drop is logged and the loop continues with the next
                // DataSet.
                _logger.LogError(ex, "Ошибка при удалении таблицы для DataSet {DataSetId}", dataSet.Id);
            }
        }

        // Удаляем DataSets
        _dbContext.DataSets.RemoveRange(dataSetsToDelete);

        // Удаляем теги, не привязанные ни к одному DataSet
        var tagsToDelete = _dbContext.Set<DataSetTag>()
            .Where(dst => !dst.DataSets.Any())
            .ToList();
        // Tags are found by having no DataSets; the query runs before the SaveChanges below.
        _dbContext.Set<DataSetTag>().RemoveRange(tagsToDelete);

        _dbContext.SaveChanges();
    }
    /// <summary>
    /// Returns originalValue if it is unused, else the first free "originalValue_1",
    /// "originalValue_2", and so on. For example, with {"A", "A_1"} taken it returns "A_2". It
    /// throws InvalidOperationException once the suffix counter passes 1000. The caller, not this
    /// method, adds the result to usedValues.
    /// </summary>
    private static string GenerateUniqueValue(string originalValue, HashSet<string> usedValues)
    {
        var uniqueValue = originalValue;
        var suffix = 1;

        while (usedValues.Contains(uniqueValue))
        {
            uniqueValue = $"{originalValue}_{suffix}";
            suffix++;

            // Защита от бесконечного цикла
            if (suffix > 1000)
            {
                throw new InvalidOperationException($"Не удалось сгенерировать уникальное значение для {originalValue}");
            }
        }

        return uniqueValue;
    }

    /// <summary>
    /// Picks a replacement value for an empty or unconvertible input. A required and unique field
    /// first gets a random or unique value for INT, DECIMAL or text types. Every other case uses
    /// the type switch, and an unknown type yields DBNull.
    /// </summary>
    private object GetDefaultValue(DataSetField field, object value)
    {
        var dataType = _dataTypeMapper.MapToDatabaseType(field.DataType).ToUpper();

        if (field is { IsRequired: true, IsUnique: true })
        {
            if (dataType is "INT" or "INTEGER")
            {
                // Random.Shared.Next excludes its upper bound, so the result is between 1073741823
                // and int.MaxValue - 1.
                return Random.Shared.Next(1073741823, int.MaxValue);
            }

            if (dataType.StartsWith("DECIMAL"))
            {
                var intPart = Random.Shared.Next(1073741823, int.MaxValue);
                // NextDouble is in [0, 1), so the result is the random integer plus a fraction
                // below one.
                var fractionalPart = (decimal)Random.Shared.NextDouble();

                return intPart + fractionalPart;
            }

            if (dataType is "VARCHAR(1000)" or "TEXT")
            {
                var uuid = Guid.NewGuid();
                return uuid.ToString("N"); // 32 hex chars, без дефисов: "f3f5c9a5d7b84e9fa7b7c5d6e8f9a1b2"
            }
        }

        // A BOOLEAN is false only for null, DBNull or an empty string. Any other input, e.g. an
        // unparseable "yes", yields true.
        return dataType switch
        {
            "BOOLEAN" => value is null or DBNull || //   значения не инициализированны или
                         string.IsNullOrEmpty(value.ToString()) // инициализированны, но пустые
                ? false
                : true,
            "INT" or "INTEGER" => 0,
            _ when dataType.StartsWith("DECIMAL") => 0,
            "VARCHAR(1000)" or "TEXT" => "",
            _ => DBNull.Value,
        };
    }

    /// <summary>
    /// Converts a value to the CLR type of the field's column and reports success as a flag. Null
    /// and DBNull give (DBNull, true), JSON elements and strings are parsed per type, and any other
    /// object is returned unchanged as already converted. Unsupported column types, and a
    /// non-string JSON value for a text column, throw instead of returning false.
    /// </summary>
    public (object converted, bool ok) ConvertValue(DataSetField field, object value)
    {
        if (value is null or DBNull) return (DBNull.Value, true);

        var dataType = _dataTypeMapper.MapToDatabaseType(field.DataType).ToUpper();

        if (value is JsonElement json)
        {
            // For a JSON number, GetInt32 and GetDecimal read it directly. A JSON string is parsed
            // the same way as the plain-string branch below.
            return dataType switch
            {
                "INT" or "INTEGER" => json.ValueKind == JsonValueKind.Number ? (json.GetInt32(), true) :
                    json.ValueKind == JsonValueKind.String && TryParseToInt(json.GetString(), out var jsonInt32) ? (jsonInt32, true) : (null, false),
                _ when dataType.StartsWith("DECIMAL") =>
                    json.ValueKind == JsonValueKind.Number
                        ? (json.GetDecimal(), true) // повторный парсинг избегаем
                        : json.ValueKind == JsonValueKind.String && decimal.TryParse(
                            json.GetString()?.Replace(',', '.'),
                            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture,
                            out var jmc)
                            ? (jmc, true)
                            : (null, false),
                "VARCHAR(1000)" or "TEXT" => json.ValueKind == JsonValueKind.String
                    ? ((string, bool))(json.GetString(), true)
                    : throw new Exception($"FieldExpectsStringValue {field.Name}, значение = {json}"),
                "BOOLEAN" =>
                    json.ValueKind == JsonValueKind.True || json.ValueKind == JsonValueKind.False
                        ? (json.GetBoolean(), true)
                        : json.ValueKind == JsonValueKind.String && bool.TryParse(json.GetString(), out var jb)
                            ? (jb, true)
                            : (null, false),
                _ => throw new NotSupportedException($"UnsupportedFieldDataType {field.DataType}, {field.Name}")
            };
        }

        if (value is string s)
        {
            // Commas are read as decimal points and parsing uses the invariant culture, so "1,5"
            // and "1.5" both give 1.5. Thousands separators and exponents are rejected. BOOLEAN
            // accepts only "true" or "false", in any case.
            return dataType switch
            {
                "INT" or "INTEGER" =>
                    TryParseToInt(s, out var si) ? (si, true) : (null, false),
                _ when dataType.StartsWith("DECIMAL") =>
                    decimal.TryParse(s.Replace(',', '.'),
                            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                            CultureInfo.InvariantCulture,
                            out var dm)
                            ? (dm, true)
                            : (null, false),
                "VARCHAR(1000)" or "TEXT" => (s, true),
                "BOOLEAN" =>
                    bool.TryParse(s, out var bm) ? (bm, true) : (null, false),
                _ => throw new Exception($"UnsupportedFieldDataType {field.DataType}, {field.Name}")
            };
        }

        // уже сконвертировано
        return (value, true);
    }



    /// <summary>
    /// Parses an integer, accepting decimal text by truncating toward zero: "42" gives 42, "12,7"
    /// gives 12 and "-3.9" gives -3. Empty input and non-numbers return false with result 0.
    /// </summary>
    private bool TryParseToInt(string input, out int result)
    {
        result = 0;
        if (string.IsNullOrEmpty(input)) return false;

        if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            return true;

        // Reached for text int.TryParse rejects, such as "12.7" or "3000000000".
        if (decimal.TryParse(input.Replace(',', '.'),
                             NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                             CultureInfo.InvariantCulture, out var d))
        {
            unchecked
            {
                // The explicit decimal-to-int conversion throws OverflowException when out of
                // range whatever the unchecked context, so "3000000000" is caught here and returns
                // false.
                try { result = (int)Math.Truncate(d); return true; }
                catch (OverflowException) { return false; }
            }
        }

        return false;
    }

    /// <summary>
    /// True for null, DBNull, and strings that are empty or only whitespace. Any non-string value,
    /// including 0, counts as present.
    /// </summary>
    internal static bool IsReallyEmptyString(object? v)
    {
        if (v is null or DBNull) return true;
        if (v is string s) return string.IsNullOrWhiteSpace(s);
        return false;
    }


    #region Private Classes

    /// <summary>
    /// Projection of an old table used through stages 2 and 3. LoadDynamicTableBatch fills Fields
    /// and TagIds after the initial query.
    /// </summary>
    private class DynamicTableData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsRequired { get; set; }
        public Guid CreatedBy { get; set; }
        public int? PropertyTypeId { get; set; }
        public List<DynamicFieldData> Fields { get; set; } = new();
        public List<int> TagIds { get; set; } = new();
    }

    /// <summary>
    /// Flattened old field. It is either a real field or a virtual display field made from a
    /// relationship's bound field.
    /// </summary>
    private class DynamicFieldData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Description { get; set; } = string.Empty;
        public int? BaseTypeId { get; set; }
        public BaseType BaseType { get; set; }
        public Guid DynamicTableId { get; set; }
        public bool Visible { get; set; } = true;
        public bool IsKey { get; set; }
        public bool IsMain { get; set; }
        public int Priority { get; set; }
        public bool IsRequired { get; set; }
        public bool IsUnique { get; set; }
        public List<string> AllowedValues { get; set; }
        /// <summary>
        /// True only for display fields made by CreateVirtualDisplayField.
        /// </summary>
        public bool isReferenceField { get; set; }
        /// <summary>
        /// True for real fields that are the key side of a relationship; CreateDataSetStructure
        /// skips them.
        /// </summary>
        public bool isForReferenceField { get; set; }
        /// <summary>
        /// The id of the source DynamicField: the field's own id for real fields, the bound field's
        /// id for display fields.
        /// </summary>
        public Guid DynamicFieldId { get; set; }
        public string OldDynamicFieldName { get; set; }
    }

    /// <summary>
    /// Row shape for the raw tag-link query. Its property names match the column aliases there.
    /// </summary>
    private class TagRelationData
    {
        public Guid TableId { get; set; }
        public int TagId { get; set; }
    }

    #endregion

}
