/*
 * Serves the matrix endpoints under api/v0/matrix, where each action passes its route, query or
 * body values to IMatrixService. Read actions carry the view permission key and the base-licence
 * attribute, and write actions carry the edit key and the Pro-licence attribute. Mapster maps list
 * and create results to DTOs, while GetById and Build return the service's DTO as is. Only GetById
 * and Build pass the caller, as a UserDto built from the request's claims principal. The list call
 * and the write calls send no user.
 */
using MapsterMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.DTOs.Matrix;
using WelveLia.Application.Interfaces.Matrix;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;

namespace WelveLia.ApiControllers;

[ApiController]
[Authorize]
[CheckBlockedTokens]
[Route("api/v0/matrix/[action]")]
[Tags("Matrix API")]
public class MatrixApiController(
	IMatrixService matrixService,
	IMapper mapper) : ControllerBase
{
	[HttpGet]
	[ActionName("get-all")]
	[BaseLicensedResource]
	[ActionAccessByPermission("ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsViewKey")]
	[Produces("application/json")]
	[ProducesResponseType(typeof(IReadOnlyCollection<MatrixListItemDto>), StatusCodes.Status200OK)]
	public async Task<IReadOnlyCollection<MatrixListItemDto>> GetAll(
		[FromQuery] string? search,
		[FromQuery] string? sortBy,
		[FromQuery] string? sortDirection,
		CancellationToken cancellationToken)
	{
		// The three query values go to the service as received, null included, so any meaning of
		// sortBy or sortDirection is decided by the service.
		var result = await matrixService.GetAllAsync(search, sortBy, sortDirection, cancellationToken);
		// Mapping to a List satisfies the IReadOnlyCollection return type. The caller gets a new
		// list of DTOs, not the service's collection.
		return mapper.Map<List<MatrixListItemDto>>(result);
	}

	[HttpGet]
	[ActionName("get/{id}")]
	[BaseLicensedResource]
	[ActionAccessByPermission("ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsViewKey")]
	[Produces("application/json")]
	[ProducesResponseType(typeof(MatrixDto), StatusCodes.Status200OK)]
	[ProducesResponseType(StatusCodes.Status404NotFound)]
	public async Task<MatrixDto> GetById(
		[FromRoute] Guid id,
		CancellationToken cancellationToken)
	{
		// The id goes to the service together with a UserDto built from the current claims
		// principal. No mapping step follows, because the service already returns MatrixDto.
		var user = new UserDto(User);
		return await matrixService.GetByIdAsync(id, user, cancellationToken);
	}

	[HttpGet]
	[ActionName("build/{id}")]
	[BaseLicensedResource]
	[ActionAccessByPermission("ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsViewKey")]
	[ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
	[Produces("application/json")]
	[ProducesResponseType(typeof(MatrixGridDto), StatusCodes.Status200OK)]
	[ProducesResponseType(StatusCodes.Status404NotFound)]
	public async Task<MatrixGridDto> Build(
		[FromRoute] Guid id,
		[ResourceId][FromQuery] Guid mapId,
		CancellationToken cancellationToken = default)
	{
		// mapId is the parameter tagged [ResourceId], next to the Map/Reader ResourceAccess
		// attribute. The matrix id itself is only passed to BuildGridAsync along with the map id
		// and user.
		var user = new UserDto(User);
		return await matrixService.BuildGridAsync(id, mapId, user, cancellationToken);
	}

	[HttpPost]
	[ActionName("create")]
	[ProLicensedResource]
	[ActionAccessByPermission("ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsEditKey")]
	[Produces("application/json")]
	[ProducesResponseType(typeof(MatrixDto), StatusCodes.Status201Created)]
	[ProducesResponseType(StatusCodes.Status422UnprocessableEntity)]
	public async Task<IActionResult> Create(
		[FromBody] MatrixWriteDto dto,
		CancellationToken cancellationToken)
	{
		var result = await matrixService.CreateAsync(dto, cancellationToken);
		// StatusCode(201, body) sends the mapped DTO with no Location header, unlike
		// CreatedAtAction.
		return StatusCode(StatusCodes.Status201Created, mapper.Map<MatrixDto>(result));
	}

	[HttpPut]
	[ActionName("update/{id}")]
	[ProLicensedResource]
	[ActionAccessByPermission("ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsEditKey")]
	[ProducesResponseType(StatusCodes.Status204NoContent)]
	[ProducesResponseType(StatusCodes.Status404NotFound)]
	[ProducesResponseType(StatusCodes.Status422UnprocessableEntity)]
	public async Task<IActionResult> Update(
		[FromRoute] Guid id,
		[FromBody] MatrixWriteDto dto,
		CancellationToken cancellationToken)
	{
		await matrixService.UpdateAsync(id, dto, cancellationToken);
		// No body on success. Anything thrown by UpdateAsync is not caught here.
		return NoContent();
	}

	[HttpDelete]
	[ActionName("delete/{id}")]
	[ProLicensedResource]
	[ActionAccessByPermission("ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsEditKey")]
	[ProducesResponseType(StatusCodes.Status204NoContent)]
	[ProducesResponseType(StatusCodes.Status404NotFound)]
	public async Task<IActionResult> Delete(
		[FromRoute] Guid id,
		CancellationToken cancellationToken)
	{
		await matrixService.DeleteAsync(id, cancellationToken);
		// As with Update, the result is 204 with no body, and nothing from DeleteAsync is caught
		// here.
		return NoContent();
	}
}
