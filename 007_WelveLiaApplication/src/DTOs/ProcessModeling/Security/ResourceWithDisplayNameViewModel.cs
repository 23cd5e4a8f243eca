/*
 * Titled catalog of ResourceInfo entries for one AccessRuleResourceType; record equality compares
 * the list by reference.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Security;

public record ResourceWithDisplayNameViewModel(
    AccessRuleResourceType Type,
    string Title,
    List<ResourceInfo> Catalog);
