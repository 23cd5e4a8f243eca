/*
 * Declares the contract for license allocation rules, covering a list read, a single read by Guid,
 * create, update, delete and a status change. Create and Update take a validator from the caller,
 * and Create and Delete also take the acting user's id as a string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Common.Interfaces;
using WelveLia.ViewModels.License;

namespace WelveLia.Services.LicenseAllocationRuleService
{
    public interface ILicenseAllocationRuleService : IScopedService
    {
        Task<IReadOnlyCollection<LicenseAllocationRuleGetDto>> GetList(CancellationToken cancellationToken = default);

        Task<LicenseAllocationRuleDto> GetById(Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Create returns the new rule's Guid. Update instead takes the target id next to the DTO
        /// and returns nothing.
        /// </summary>
        Task<Guid> Create(string userId, LicenseAllocationRuleDto dto, LicenseAllocationRuleDtoValidator validator, CancellationToken cancellationToken = default);

        Task Update(Guid id, LicenseAllocationRuleDto dto, LicenseAllocationRuleDtoValidator validator, CancellationToken cancellationToken = default);

        Task Delete(string userId, Guid id, CancellationToken cancellationToken = default);

        Task ChangeStatus(Guid id, LicenseAllocationChangeStatusDto dto, CancellationToken cancellationToken = default);
    }
}
