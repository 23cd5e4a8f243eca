/*
 * Id and title pair for one entry in a ResourceWithDisplayNameViewModel catalog.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Security;

public record ResourceInfo(
    string Id,
    string Title);
