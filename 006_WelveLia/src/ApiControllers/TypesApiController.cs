/*
 * Serves property type data under api/v0/types, where the [action] route token is replaced by each
 * ActionName, giving get-all and get-filter-types. get-all awaits IPropertyTypeService.GetAll and
 * returns the result with 200 OK, while get-filter-types builds its answer from an embedded
 * resource without any service call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Resources;
using WelveLia.Resources.FileResources;
using WelveLia.Services.Interfaces;
using WelveLia.ViewModels;
using System;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.ApiControllers
{
    
    [Route("api/v0/types/[action]")]
	[Tags("Types API")]
	[ApiController]
	[Authorize]
	[BaseLicensedResource]
	public class TypesApiController : ControllerBase
	{
		private readonly IPropertyTypeService _typeService;

		public TypesApiController(IPropertyTypeService typeService)
		{
			_typeService = typeService;
		}

		[ProducesResponseType(typeof(JsonResult), StatusCodes.Status200OK)]
		[HttpGet]
		[ActionName("get-all")]
		public async Task<IActionResult> GetTypes(CancellationToken cancellationToken)
		{
			var types = await _typeService.GetAll(cancellationToken);
			return Ok(types);
		}

		[ProducesResponseType(typeof(JsonResult), StatusCodes.Status200OK)]
		[HttpGet]
		[ActionName("get-filter-types")]
		public JsonResult GetFilterTypes()
		{
			// The resource bytes are decoded as UTF-8 and deserialized into FilterTypes on every
			// request; malformed JSON throws a JsonException here, and JsonResult serializes the
			// object again for the response.
			byte[] jsonByteArray = FileResources.filterTypes;
			string json = Encoding.UTF8.GetString(jsonByteArray);
			var filterTypes = JsonSerializer.Deserialize<FilterTypes>(json);

			return new JsonResult(filterTypes);
		}
	}
}
