/*
 * Gathers statistics about the current installation from the main database, the telemetry database
 * and several services into one StatisticMetrics object, and writes it as JSON to a
 * caller-supplied stream. LoadMetrics is the only entry point. It awaits each private gatherer in
 * turn, and each gatherer queries one of the two database contexts or a facade. File and external
 * link identifiers are replaced by SHA-256 hex strings of their Guid. Organisation structure data
 * sets are picked by display order and given fixed key names.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Extensions;

namespace WelveLia.Services.Telemetry.Sources.Statistic;

/// <summary>
/// Источник аналитической статистики по текущей инсталляции.
/// </summary>
internal sealed class StatisticMetricsSource : IAnalyticMetricsSource, IScopedService
{
    /// <summary>
    /// Display orders of the data sets reported in the organisation structure metrics.
    /// GetDataSetName maps these same three values to fixed keys, so a new order added here without
    /// a matching case is keyed by the data set's own Name.
    /// </summary>
    private static readonly int[] TargetSetOrders = 
    [
        // Организационная структура
        1,
        // Должности
        2,
        // Сотрудники
        3
    ];

    /// <summary>
    /// Property names and enum values are written in lower snake case, so CurrentMonitorVersion
    /// becomes "current_monitor_version". Null properties are left out of the output.
    /// PropertyNamingPolicy does not apply to dictionary keys, so keys such as "org" or stored
    /// theme names are written exactly as they are.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };
    
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly PSDatabaseContext _databaseContext;
    private readonly ITaskRecorderService _recorderService;
    private readonly TelemetryDbContext _telemetryDbContext;
    private readonly ILicenseConfigProvider _licenseProvider;
    private readonly IDataSetQueryFacade _dataSetQueryFacade;
    private readonly IVersionsLogService _versionsLogService;
    private readonly IAnalyticMetricsProvider<AdministrationMetrics> _adminMetricsProvider;
    private readonly IAnalyticMetricsProvider<ProcessMapsMetrics> _processMapMetricsProvider;

    public StatisticMetricsSource(
        IDateTimeProvider dateTimeProvider, 
        PSDatabaseContext psDatabaseContext,
        ITaskRecorderService recorderService,
        TelemetryDbContext telemetryDbContext, 
        ILicenseConfigProvider licenseProvider,
        IDataSetQueryFacade dataSetQueryFacade,
        IVersionsLogService versionsLogService,
        IAnalyticMetricsProvider<AdministrationMetrics> adminMetricsProvider, 
        IAnalyticMetricsProvider<ProcessMapsMetrics> processMapMetricsProvider)
    {
        _dateTimeProvider = dateTimeProvider;
        _databaseContext = psDatabaseContext;
        _recorderService = recorderService;
        _telemetryDbContext = telemetryDbContext;
        _licenseProvider = licenseProvider;
        _dataSetQueryFacade = dataSetQueryFacade;
        _versionsLogService = versionsLogService;
        _adminMetricsProvider = adminMetricsProvider;
        _processMapMetricsProvider = processMapMetricsProvider;
    }

    /// <inheritdoc />
    public string Name => "statistic_metrics";

    /// <inheritdoc />
    public string Extension => ".json";

    /// <inheritdoc />
    public async ValueTask LoadMetrics(Stream destination, CancellationToken cancelToken)
    {
        DateTime exportDate = _dateTimeProvider.Now;
        
        // The app version is read once, and the same string fills both the app version and the
        // analytics version fields.
        string appVersion = AppHelper.GetAppVersion();
        string analyticsVersion = appVersion;
        string clientUid = _licenseProvider.GetLicenseUid();

        // Only the first recorder version is exported. An empty list yields null, and that
        // property is then omitted from the JSON.
        List<string> monitorVersions = await _recorderService.GetRecordersVersions();

        // The awaits in this initializer run one after another in textual order. Because of that,
        // each DbContext handles only one operation at a time, which EF Core requires. For the
        // milestone date, the cast to DateTime? makes a missing row give null rather than
        // DateTime.MinValue. SingleOrDefaultAsync throws if more than one matching milestone
        // exists.
        var statistic = new StatisticMetrics
        {
            ClientId = clientUid,
            AppVersion = appVersion,
            ExportDate = exportDate,
            FirstBusinessProcessRegistryExportedAt = await _telemetryDbContext.TtvMilestones
                .Where(milestone => milestone.EntityId == Guid.Empty && milestone.MilestoneType == TtvMilestoneType.BusinessProcessRegistryExported)
                .Select(milestone => (DateTime?)milestone.OccurredAt)
                .SingleOrDefaultAsync(cancelToken),
            CurrentAnalyticsVersion = analyticsVersion,
            DataSets = await GetDataSetsMetrics(cancelToken),
            FileStorage = await GetFilesMetrics(cancelToken),
            CurrentMonitorVersion = monitorVersions.FirstOrDefault(),
            ExternalLinks = await GetExternalLinkMetrics(cancelToken),
            PropertyTemplates = await GetPropTemplateMetrics(cancelToken),
            LevelsNotations = await GetLevelsNotationsMetrics(cancelToken),
            Administration = await _adminMetricsProvider.GetMetrics(cancelToken),
            ProcessMaps = await _processMapMetricsProvider.GetMetrics(cancelToken),
            RegulationTemplates = await GetRegulationTemplatesMetrics(cancelToken),
            OrgStructure = await GetOrgStructMetrics(cancelToken),
            UiThemeDistribution = await GetThemeDistribution(cancelToken),
            UiLanguageDistribution = await GetLangDistribution(cancelToken),
            VersionHistory = await GetVersionsHistory(cancelToken)
        };

        // Only writes to the stream; the stream is not disposed here, so the caller keeps
        // ownership of it.
        await JsonSerializer.SerializeAsync(destination, statistic, SerializerOptions, cancelToken);
    }

    private Task<PropTemplateMetrics[]> GetPropTemplateMetrics(CancellationToken cancellationToken)
    {
        // The join matches template.TypeId to PropertyTypeId. The null check keeps templates that
        // have no matching base type, and their DataType is then null. DefaultValue and
        // HaveDescription export only whether text is present, never the text itself.
        return _databaseContext.PropertyTemplates
            .LeftJoin(_databaseContext.BaseTypes,
                template => template.TypeId,
                type => type.PropertyTypeId, (template, type) => new
                {
                    Type = type,
                    Template = template
                })
            .Select(prop => new PropTemplateMetrics
            {
                PropTemplateId = prop.Template.Id,
                DisplayProperty = prop.Template.Visible,
                Inheritance = prop.Template.IsInheritance,
                AttachingMultiple = prop.Template.IsMulti,
                RequiredProperty = prop.Template.IsRequired,
                DataType = prop.Type != null ? prop.Type.DataType : null,
                DefaultValue = !string.IsNullOrWhiteSpace(prop.Template.Value),
                HaveDescription = !string.IsNullOrWhiteSpace(prop.Template.Comment),
                ShowAdditionalInformation = prop.Template.OrgStructureTemplate!.ShowIsAdditionalInfo,
                CascadingProperty = prop.Template.DataSetPropertyTemplate!.IsCascade,
                AddColumn = prop.Template.DataSetPropertyTemplate!.AdditionalFieldId.HasValue
            })
            .ToArrayAsync(cancellationToken);
    }

    private async Task<RegulationTemplatesMetrics> GetRegulationTemplatesMetrics(CancellationToken cancellationToken)
    {
        // Only the number of regulation templates is exported, with no detail per template.
        int count = await _databaseContext.RegulationTemplates
            .CountAsync(cancellationToken);
        
        var regulationTemplatesMetrics = new RegulationTemplatesMetrics
        {
            CountTemplates = count
        };

        return regulationTemplatesMetrics;
    }

    private async Task<LevelsNotationsMetrics> GetLevelsNotationsMetrics(CancellationToken cancellationToken)
    {
        // This method runs three separate queries. For example, notation A is active with 2 levels
        // and notation B is inactive with 3 levels. The result is then AvailableNotation ["A"],
        // NumberOfLevels 5 (levels from all notations are counted), and ModelingRules with entries
        // for both A and B.
        string[] availableNotations = await _databaseContext.Notations
            .AsNoTracking()
            .Where(notation => notation.IsActive)
            .Select(notation => notation.Name)
            .ToArrayAsync(cancellationToken);

        int countOfLevels = await _databaseContext.Notations
            .AsNoTracking()
            .SelectMany(notation => notation.LevelSettings)
            .CountAsync(cancellationToken);

        // Notations are keyed by Name, so two notations with the same name make ToDictionaryAsync
        // throw.
        Dictionary<string, bool> modelingRules = await _databaseContext.Notations
            .AsNoTracking()
            .ToDictionaryAsync(
                notation => notation.Name,
                notation => notation.IsRulesActive,
                cancellationToken);
        
        var levelsNotationsMetrics = new LevelsNotationsMetrics
        {
            NumberOfLevels = countOfLevels,
            ModelingRules = modelingRules,
            AvailableNotation = availableNotations
        };
        
        return levelsNotationsMetrics;
    }

    private async Task<OrgStructureMetrics> GetOrgStructMetrics(CancellationToken cancellationToken)
    {
        int maxDepth = await _dataSetQueryFacade.GetMaxOrgStructTreeDepth(cancellationToken);

        var skeleton = await _dataSetQueryFacade.GetOrgStructureSkeletonAsync(cancellationToken);

        // Keeps only the sets whose display order is 1, 2 or 3, keyed by GetDataSetName. Each
        // value lists the data types of the fields that are neither primary nor foreign keys. Two
        // sets sharing one of these display orders would produce a duplicate key, and ToDictionary
        // would throw.
        var structure = skeleton.DataSets
            .Where(set => TargetSetOrders.Contains(set.DisplayOrder))
            .ToDictionary(
                dataSet => GetDataSetName(dataSet),
                dataSet => dataSet.Fields
                    .Where(field => field is { IsPrimaryKey: false, IsForeignKey: false })
                    .Select(field => field.DataType)
                    .ToArray());
        
        var orgStructureMetrics = new OrgStructureMetrics
        {
            Levels = maxDepth,
            OrgStructure = structure
        };
        
        return orgStructureMetrics;
    }

    private async Task<DataSetsMetrics> GetDataSetsMetrics(CancellationToken cancellationToken)
    {
        // Only the number of tags is used, and it is exported as CountCategories.
        var tags = await _dataSetQueryFacade.GetTagsAsync(cancellationToken);

        // Covers only data sets not tied to an organisation structure; sets with a non-null
        // OrgStructureId appear in the organisation structure metrics instead. Each entry is keyed
        // by the set's Id as a string.
        var metrics = await _databaseContext.DataSets
            .Include(set => set.Fields)
            .Where(set => set.OrgStructureId == null)
            .Select(set => new DataSetMetrics
            {
                DataSetId = set.Id.ToString(),
                IsHierarchical = set.IsHierarchy,
                Columns = set.Fields
                    .Select(col => new DataSetColumnMetrics
                    {
                        Type = col.DataType,
                        HasUniqueValues = col.IsUnique,
                        Required = col.IsRequired
                    })
                    .ToArray()
            })
            .ToDictionaryAsync(metric => metric.DataSetId, cancellationToken);
        
        var dataSetsMetrics = new DataSetsMetrics
        {
            Sets = metrics,
            CountCategories = tags.Count
        };
        
        return dataSetsMetrics;
    }

    private async Task<FileMetrics[]> GetFilesMetrics(CancellationToken cancellationToken)
    {
        // The query reads only the listed columns. Hashing and the alias check run in memory after
        // the rows are loaded.
        var fileMetrics = await _databaseContext.StorageFiles
            .AsNoTracking()
            .Select(file => new
            {
                file.Id, file.Alias, file.Length, file.Extension, file.DateCreated
            })
            .ToArrayAsync(cancellationToken);

        // FileId is the hash of the stored Id, so the raw Guid is not written. HasDisplayName
        // reports only whether a non-blank alias exists.
        return fileMetrics.Select(file => new FileMetrics
        {
            Size = file.Length,
            FileId = Hash(file.Id),
            FileType = file.Extension,
            UploadDate = file.DateCreated,
            HasDisplayName = !string.IsNullOrWhiteSpace(file.Alias)
        }).ToArray();
    }
    
    private async Task<ExternalLinkMetrics[]> GetExternalLinkMetrics(CancellationToken cancellationToken)
    {
        // Loads only the id and two flags per link; the id is hashed in memory below.
        var externalLinks = await _databaseContext.ExternalLinks
            .AsNoTracking()
            .Select(link => new
            {
                link.Id,
                link.IsEnabled,
                link.IsAuthNeeded
            })
            .ToArrayAsync(cancellationToken);
        
        return externalLinks.Select(link =>
            new ExternalLinkMetrics
            {
                LinkId = Hash(link.Id),
                IsActive = link.IsEnabled,
                HasRestriction = link.IsAuthNeeded
            }).ToArray();
    }

    private Task<Dictionary<string,int>> GetThemeDistribution(CancellationToken cancellationToken)
    {
        // Counts users per stored theme value. For example, three settings rows with theme X and
        // one with Y give {X: 3, Y: 1}.
        return _telemetryDbContext.UserUiSettings
            .GroupBy(settings => settings.Theme)
            .ToDictionaryAsync(group => group.Key, group => group.Count(), cancellationToken);
    }

    private Task<Dictionary<string,int>> GetLangDistribution(CancellationToken cancellationToken)
    {
        // Same grouping as the theme distribution, applied to the Language column.
        return _telemetryDbContext.UserUiSettings
            .GroupBy(settings => settings.Language)
            .ToDictionaryAsync(group => group.Key, group => group.Count(), cancellationToken);
    }

    private async Task<IDictionary<DateTime, string>> GetVersionsHistory(CancellationToken cancellationToken)
    {
        // The sorted dictionary orders the entries by DeployedAt, from earliest to latest. If two
        // logs share a DeployedAt but have different versions, the dictionary construction throws.
        var versionLogs = await _versionsLogService.GetVersionLogs(cancellationToken);

        return versionLogs.ToImmutableSortedDictionary(
            version => version.DeployedAt,
            version => version.Version);
    }
    
    // Публичный анонимизированный hash. Участник сбора статистики.
    private static string Hash(Guid guid)
    {
        // SHA-256 output is 32 bytes, and a Guid is 16 bytes. Both buffers live on the stack.
        Span<byte> hash = stackalloc byte[32];
        Span<byte> guidBytes = stackalloc byte[16];
        // TryWriteBytes lays out the Guid in its standard byte order, so the same Guid always
        // produces the same hash. This lets entries be matched across exports.
        guid.TryWriteBytes(guidBytes);
        SHA256.HashData(guidBytes, hash);
        // Returns 64 uppercase hexadecimal characters.
        return Convert.ToHexString(hash);
    }
    
    private static string GetDataSetName(DataSetDto dataSet)
    {
        // Orders 1, 2 and 3 get the fixed keys "org", "positions" and "employee"; any other order
        // falls back to the data set's Name.
        return dataSet.DisplayOrder switch
        {
            1 => "org",
            2 => "positions",
            3 => "employee",
            _ => dataSet.Name
        };
        
    }
}
