/*
 * Soft-deletable rule that ties a list of user policy filters to a set of license types, with an
 * on/off switch. MarkDelete records the deleting user and a UTC time on the object instead of
 * removing it, and IsDeleted reads that state back.
 */
using WelveLia.Domain.Core.Licensing.Interface;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;

namespace WelveLia.Domain.Core.Licensing.Entity;


public class LicenseAllocationRule : IHasPolicyFilters, ISwitchable {
    [Key]
    public Guid Id { get; protected init; } = Guid.NewGuid();

    public required string Name { get; set; }

    public string? Description { get; set; }

    public bool Enable { get; set; }

    public List<PolicyFilter> UserFilters { get; set; } = [];

    public required LicenseAllocationRuleLicenseTypes LicenseTypes { get; set; }

    public DateTime DateCreated { get; protected init; } = DateTime.UtcNow;

    public required string CreateUserId { get; init; }

    public DateTime? DeleteDate { get; protected set; }

    public string? DeleteUserId { get; protected set; }

    /// <summary>
    /// Only DeleteUserId decides deletion; DeleteDate is not checked, but MarkDelete sets both
    /// fields together.
    /// </summary>
    public bool IsDeleted() {
        return this.DeleteUserId is not null;
    }

    public void MarkDelete(string userId) {
        this.DeleteUserId = userId;
        this.DeleteDate = DateTime.UtcNow;
        // A deleted rule keeps none of its user filters.
        this.UserFilters.Clear();
    }
}
