/*
 * A titled string value as an immutable positional record.
 */
namespace WelveLia.Application.DTOs.Core.Resources.Resources;

public record ResourceAttribute(string Title, string Value);
