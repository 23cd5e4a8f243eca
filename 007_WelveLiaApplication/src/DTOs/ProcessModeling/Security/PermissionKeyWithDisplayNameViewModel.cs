/*
 * One permission with its display title, its key, and the keys listed in RequiredPermissionKeys.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Security;

public record PermissionKeyWithDisplayNameViewModel(
    string Title,
    string PermissionKey,
    IReadOnlyCollection<string> RequiredPermissionKeys);
