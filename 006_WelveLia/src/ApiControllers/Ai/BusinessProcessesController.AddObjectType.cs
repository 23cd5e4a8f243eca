/*
 * Adds an object type definition to an existing business process through a POST endpoint. The
 * request goes through process lookup, an access check, input validation and a
 * one-case-identifier-per-process check. Defaults are then applied and a new entity is built. The
 * entity is saved through the AI database context, a unique-constraint clash on save becomes a
 * 400, and the saved record is returned as a view.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Validation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence.Entities;
using WelveLia.Infrastructure.Features;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Extensions;
using EntityFrameworkCore.Triggered;
using Microsoft.AspNetCore.Http.Extensions;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.SerializationTypes.Responses;
using NLog;

namespace WelveLia.ApiControllers.Ai
{
 public partial class BusinessProcessesController : ControllerBase
 {
 [HttpPost("{id:guid}/object-types", Name = "BusinessProcesses_AddObjectType")]
 [ProducesResponseType(typeof(ObjectTypeView), StatusCodes.Status200OK)]
 [ProducesResponseType(typeof(ErrorResponse<string>), StatusCodes.Status400BadRequest)]
 [ProducesResponseType(typeof(ErrorResponse<string>), StatusCodes.Status403Forbidden)]
 [ProducesResponseType(typeof(ErrorResponse<string>), StatusCodes.Status404NotFound)]
 public async Task<IActionResult> AddObjectType(Guid id, [FromBody] ObjectTypeInput input)
 {
 // The process is looked up before access is checked, so an unknown id gives 404 whatever the
 // caller's rights.
 BusinessProcess? process = await _aiDbContext.BusinessProcesses.FindAsync(new object[] { id }, HttpContext.RequestAborted);
 if (process == null)
 return NotFound(new ErrorResponse<string>("Бизнес-процесс не найден"));

 // The Reader role is enough here, and licence status is ignored.
 if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
 return Forbid();

 // A non-null result means the input is invalid and becomes the 400 message.
 string? validationError = ValidateObjectTypeInput(input);
 if (validationError != null)
 return BadRequest(new ErrorResponse<string>(validationError));

 // A process may have only one case-identifier type, so the database is checked only when the new
 // type claims that flag.
 if (input.IsCaseIdentifier)
 {
 bool alreadyHas = await _aiDbContext.ObjectTypeDefinitions.AnyAsync(
 item => item.BusinessProcessId == id && item.IsCaseIdentifier,
 HttpContext.RequestAborted);
 if (alreadyHas)
 return BadRequest(new ErrorResponse<string>("У процесса уже есть тип объекта с IsCaseIdentifier=true"));
 }

 // The parse ignores case, and a null or unrecognized category falls back to Other instead of
 // failing.
 ObjectTypeCategory category = Enum.TryParse<ObjectTypeCategory>(input.Category, ignoreCase: true, out ObjectTypeCategory parsedCategory)
 ? parsedCategory
 : ObjectTypeCategory.Other;

 ObjectTypeDefinition objectType = new ObjectTypeDefinition
 {
 Id = Guid.NewGuid(),
 BusinessProcessId = id,
 OwnerUserId = new UserDto(User).Id,
 TypeName = input.TypeName.Trim(),
 Category = category,
 SourceSystem = string.IsNullOrWhiteSpace(input.SourceSystem) ? "manual" : input.SourceSystem.Trim(),
 IdExtractionJson = BuildIdExtractionJson(input.IdAttribute.Trim(), input.TypeName.Trim()),
 IsCaseIdentifier = input.IsCaseIdentifier,
 IsInScope = input.IsInScope,
 AttributeFiltersJson = input.AttributeFiltersJson,
 CreatedAt = DateTime.UtcNow,
 UpdatedAt = DateTime.UtcNow
 };

 _aiDbContext.ObjectTypeDefinitions.Add(objectType);
 try
 {
 // The request's abort token cancels the save if the client disconnects.
 await _aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);
 }
 catch (DbUpdateException ex) when (IsUniqueViolation(ex))
 {
 // A duplicate caught by a database unique index is returned as a 400, not a server error.
 return BadRequest(new ErrorResponse<string>($"Тип объекта '{input.TypeName}' уже определён для этого источника"));
 }

 _logger.LogInformation(
 "BusinessProcesses.AddObjectType: BusinessProcessId={BusinessProcessId} TypeName={TypeName} IsCaseIdentifier={IsCaseIdentifier}",
 id,
 objectType.TypeName,
 objectType.IsCaseIdentifier);

 return Ok(ToObjectTypeView(objectType));
 }
 }
}
