/*
 * Exposes HTTP endpoints under api/v0/access-rules for reading, creating, changing, enabling and
 * removing access rules, and for checking a user's access to a resource. Reads go to the query
 * service and writes to the command service. The access check uses a validator and an evaluation
 * service that are injected per action. Each action requires an authenticated user and carries a
 * licence attribute: Base on the structure, access check, status and single-rule actions, Pro on
 * create, update, remove and list. Write actions pass the caller's identity name as the author of
 * the change, or "System" when there is none.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using WelveLia.Application.DTOs.ProcessModeling.Security;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.SerializationTypes.Responses;
using WelveLia.UserAuth;
using System.Text.Json;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Extensions;
using WelveLia.InputModels.SecurityRules;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Extensions;

namespace WelveLia.ApiControllers.AccessRules;

/// <summary> Операции с правилами доступа. </summary>
[Authorize]
[CheckBlockedTokens]
[ApiController]
[Route("api/v0/access-rules/")]
[Tags("Access rules API")]
public class AccessRulesApiController : ControllerBase
{
	/// <summary>
	/// Верхний предел глубины сериализации полной структуры правил.
	/// Дефолт равен 32 и не покрывает глубину проектного дерева.
	/// </summary>
	private const int StructureSerializationMaxDepth = 256;

	/// <summary>
	/// Serves every read action: the full structure, the list and a single rule by id.
	/// </summary>
	private readonly IAccessRulesQueryService _query;
	/// <summary>
	/// Serves the write actions, each of which also receives the author name worked out by the
	/// action.
	/// </summary>
	private readonly IAccessRulesCommandService _command;
	/// <summary>
	/// Built once per controller instance in the constructor and used only by GetStructure.
	/// </summary>
	private readonly JsonSerializerOptions _structureJsonOptions;

	/// <summary>
	/// The serializer options are copied from the MVC JSON options so that naming policy and
	/// converters match the other responses. Only MaxDepth is raised, and the shared MVC options
	/// object is left as it is.
	/// </summary>
	public AccessRulesApiController(
		IAccessRulesQueryService securityRulesService,
		IAccessRulesCommandService command,
		IOptions<JsonOptions> jsonOptions)
	{
		_query = securityRulesService;
		_command = command;

		// Настройки Mvc-сериализации с увеличенной глубиной для ручной сериализации структуры.
		_structureJsonOptions = new JsonSerializerOptions(jsonOptions.Value.JsonSerializerOptions)
		{
			MaxDepth = StructureSerializationMaxDepth
		};
	}

	/// <summary>
	/// Возвращает полную структуру правил безопасности.
	/// </summary>
	[ProducesResponseType(typeof(AccessRuleStructureViewModel), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
	[BaseLicensedResource]
	[HttpGet("structure")]
	public async Task<IActionResult> GetStructure(CancellationToken cancellationToken)
	{
		// The whole structure is loaded before serialization starts, so nothing is written to the
		// response until the query has finished.
		var structure = await _query.GetStructure(cancellationToken);

		// Serializing here, instead of returning the object, keeps MVC output formatting and its
		// depth limit out of the path. A structure nested deeper than 256 levels still makes the
		// serializer throw a JsonException.
		var body = JsonSerializer.SerializeToUtf8Bytes(structure, _structureJsonOptions);
		// File writes the bytes unchanged with a JSON content type, so the body is exactly the
		// serialized structure.
		return File(body, "application/json");
	}

	/// <summary> Проверяет доступ пользователя к ресурсу с учётом ролей и правил доступа. </summary>
	/// <exception cref="WelveLia.Application.Exceptions.Validation.ValidationException">
	/// Ошибка валидации переданных в метод данных.
	/// </exception>
	[ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
	[BaseLicensedResource]
	[HttpPost("resources/check-access")]
	public Task<bool> CheckResourceAccess(
		[FromBody] ResourceCheckAccessDto dto,
		[FromServices] FluentValidation.IValidator<ResourceCheckAccessDto> validator,
		[FromServices] IAccessEvaluationService service,
		CancellationToken cancellationToken)
	{
		// Validation runs first, so an invalid body throws before any access evaluation starts.
		validator.ThrowIfInvalid(dto);
		
		// The single resource id is wrapped in a one-element collection, and the user is built
		// from the current request principal. The task is returned without being awaited here.
		return service.CanHaveAccessAsync<string>(
			new UserDto(User), 
			dto.Type,
			dto.MinRole,
			[dto.Id],
			cancellationToken);
	}

	/// <summary>
	/// Создаёт новое правило.
	/// </summary>
	/// <exception cref="WelveLia.Application.Exceptions.Validation.ValidationException">
	/// Ошибка валидации переданных в метод данных.
	/// </exception>
	[ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
	[ProLicensedResource]
	[HttpPost]
	public async Task<Guid> Create(
		[FromBody] AccessRuleDto request,
		CancellationToken cancellationToken)
	{
		// A principal with no identity, or with an identity that has no name, is recorded as
		// "System".
		var updatedBy = User.Identity?.Name ?? "System";
		// The id that the command service assigns to the new rule becomes the response body.
		return await _command.Create(request, updatedBy, cancellationToken);
	}

	/// <summary> Обновляет правило. </summary>
	[ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
	[ProLicensedResource]
	[HttpPut("{id}")]
	public async Task<IActionResult> Update(
		Guid id,
		[FromBody] AccessRuleDto request,
		CancellationToken cancellationToken)
	{
		// Uses the same author fallback as Create, and the route id selects the rule to change.
		var updatedBy = User.Identity?.Name ?? "System";
		await _command.Update(id, request, updatedBy, cancellationToken);
		// Responds with 204 and an empty body once the command completes.
		return NoContent();
	}

	/// <summary> Удаляет правило. </summary>
	[ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
	[ProLicensedResource]
	[HttpDelete("{id}")]
	public async Task<IActionResult> Remove(Guid id, CancellationToken cancellationToken)
	{
		// The remover's name is passed along with the id, as in the other write actions.
		var updatedBy = User.Identity?.Name ?? "System";
		await _command.Remove(id, updatedBy, cancellationToken);
		return NoContent();
	}

	/// <summary> Возвращает список правил. </summary>
	[ProducesResponseType(typeof(List<AccessRulesInfoDto>), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
	[ProLicensedResource]
	[HttpGet]
	public async Task<IReadOnlyCollection<AccessRulesInfoDto>> GetList(CancellationToken cancellationToken)
		=> await _query.GetList(cancellationToken);

	/// <summary> Включает или отключает правило. </summary>
	/// <param name="id">Id правила.</param>
	[ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
	[BaseLicensedResource]
	[HttpPut("{id}/status")]
	public async Task<IActionResult> UpdateStatus(
		Guid id,
		[FromBody] ChangeStatusRequest statusRequest,
		CancellationToken cancellationToken)
	{
		// Only the Enable flag from the request body is passed on, together with the rule id from
		// the route.
		var updatedBy = User.Identity?.Name ?? "System";
		await _command.UpdateStatus(id, statusRequest.Enable, updatedBy, cancellationToken);
		return NoContent();
	}

	/// <summary> Получает правило по Id. </summary>
	/// <param name="id">Id правила.</param>
	[ProducesResponseType(typeof(AccessRuleDto), StatusCodes.Status200OK)]
	[ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
	[BaseLicensedResource]
	[HttpGet("{id}")]
	public async Task<AccessRuleDto> GetById(Guid id, CancellationToken cancellationToken)
		=> await _query.GetById(id, cancellationToken);
}
