/*
 * Describes the connection parameters a data source type needs. The requested type selects a
 * handler in DataSetsService, and that handler's parameter list is reduced to a small JSON shape
 * for the client. The class attributes require authentication and a base licence before the action
 * runs.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services;
using WelveLia.Services.Core.AccessRules;
using WelveLia.SerializationTypes;
using Swashbuckle.AspNetCore.Annotations;

namespace WelveLia.ApiControllers;

/// <summary>
/// Провайдер источника данных
/// </summary>
[Authorize]
[BaseLicensedResource]
[Route("api/v0/[action]")]
[ApiController]
[Tags("Datasource API")]
public class DataSourcesApiController : ControllerBase
{
    private readonly DataSetsService _dataSetsService;
    private readonly CredentialsService _credentialsService;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public DataSourcesApiController(DataSetsService dataSetsService, 
        CredentialsService credentialsService, 
        IStringLocalizer<SharedResource> localizer)
    {
        _dataSetsService = dataSetsService;
        _credentialsService = credentialsService;
        _localizer = localizer;
    }
    
    // GET api/v0/datasource-params?type=CSV
    /// <summary>
    /// Возвращает параметры подключения датасорса по его типу
    /// </summary>
    /// <param name="sourcetype">Тип источника данных</param>
    /// <returns>Перечень параметров подключения для источника данного типа</returns>
    [HttpGet]
    [ActionName("datasource-params")]
    public JsonResult GetDataSourceParametersByType(DataSourceType sourcetype)
    {
        // The enum value from the query selects the handler, so each DataSourceType returns its
        // own parameter set.
        var dsHandler = _dataSetsService.GetDataSourceHandler(sourcetype);
        var parameters = dsHandler.GetDataSourceParameters();
        
        // Each parameter becomes an anonymous object with Name, Type and Required, and with its
        // LocalizedName sent as Title; ToArray builds the array before it is serialized.
        var result = parameters.Select(s => new {
            s.Name,
            Title = s.LocalizedName,
            s.Type,
            s.Required,
        }).ToArray();
        
        // JsonResult writes the array as the response body with status 200.
        return new JsonResult(result);
    }
}
