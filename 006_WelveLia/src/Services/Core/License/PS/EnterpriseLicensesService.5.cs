/*
 * Turns an uploaded license, given as a Base64 string, into an unsaved license entity for one of
 * three product kinds, or into an error message. GetLicenseEntity first calls ValidateUserLicense,
 * then switches on the runtime type of the decoded entity. For each kind it checks the matching
 * table for a row with the same license UID, then builds the entity with UTC dates, the raw Base64
 * text and an MD5 hash of the decoded bytes. Nothing is added to the DbContext here, so the caller
 * must persist the returned entity.
 */
using FluentValidation;
using FluentValidation.Results;
using Hangfire;
using Mapster;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using NReco.Csv;
using WelveLia.Application.Interfaces;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.Core.Licensing.Interface;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Identity;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.ViewModels;
using QLicenseCore;
using QLicenseCore.Entities.Impl;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Services.Core.License.PS
{
    public partial class EnterpriseLicensesService : ILicensesService
    {
        /// <summary>
        /// Exactly one side of the returned pair is set: Key holds a message with a null Value on
        /// failure, and Value holds the new entity with a null Key on success.
        /// </summary>
        public async Task<KeyValuePair<string, IEntityLicense>> GetLicenseEntity(string licenseBase64String, string licenseName, CancellationToken cancellationToken = default)
        {
            var licenseInfo = ValidateUserLicense(licenseBase64String);

            // Early return for invalid licenses
            if (licenseInfo.Status == LicenseStatus.Terminated ||
                licenseInfo.Status == LicenseStatus.Exception ||
                licenseInfo.Status == LicenseStatus.Tampered)
            {
                // The message here comes from validation rather than from the localizer. Any other
                // status continues and is copied into LicenseStatus.
                return new KeyValuePair<string, IEntityLicense>(licenseInfo.ValidationMsg, null);
            }

            // A null Entity matches no type pattern and falls through to default.
            switch (licenseInfo.Entity)
            {
                case PSUserLicense entity:
                    // Uploading the same license twice is rejected here, because rows are matched
                    // on LicenseUID.
                    var psLicenseExists = await _DbContext.UserLicenses.AnyAsync(f => f.LicenseUID == entity.ID);
                    if (psLicenseExists)
                        return new KeyValuePair<string, IEntityLicense>(_sharedLocalizer["PSLicenseExistsError"], null);

                    UserLicense psLicense = new UserLicense()
                    {
                        Name = licenseName,
                        LicenseUID = entity.ID,
                        StartDate = entity.StartDate.ToUniversalTime(),
                        EndDate = entity.StopDate.ToUniversalTime(),
                        IsConcurrent = entity.IsConcurrent,
                        LicenseFile = licenseBase64String
                    };

                    // The hash is taken over the decoded bytes, not the Base64 text.
                    // Convert.FromBase64String throws FormatException if the input is not valid
                    // Base64.
                    psLicense.LicenseHash = Convert.ToBase64String(System.Security.Cryptography.MD5.Create()
                                                                .ComputeHash(Convert.FromBase64String(psLicense.LicenseFile)));

                    // The PMLicenseType property of the decoded entity fills LicenseType for all
                    // three kinds.
                    psLicense.LicenseType = entity.PMLicenseType;
                    psLicense.LicenseStatus = licenseInfo.Status;

                    return new KeyValuePair<string, IEntityLicense>(null, psLicense);

                case TMUserLicense entity:
                    // The row is loaded only to test it for null, so this works as an existence
                    // check like the one above.
                    var tmLicenseExists = await _DbContext.MonitorLicenses.FirstOrDefaultAsync(f => f.LicenseUID == entity.ID);
                    if (tmLicenseExists != null)
                        return new KeyValuePair<string, IEntityLicense>(_sharedLocalizer["TMLicenseExistsError"], null);

                    // Unlike the PS branch, this sets Type from TaskMonitorType and leaves
                    // IsConcurrent unset.
                    MonitorLicense tmLicense = new MonitorLicense()
                    {
                        Name = licenseName,
                        Type = entity.TaskMonitorType,
                        LicenseUID = entity.ID,
                        StartDate = entity.StartDate.ToUniversalTime(),
                        EndDate = entity.StopDate.ToUniversalTime(),
                        LicenseFile = licenseBase64String
                    };

                    tmLicense.LicenseHash = Convert.ToBase64String(System.Security.Cryptography.MD5.Create()
                                                                .ComputeHash(Convert.FromBase64String(tmLicense.LicenseFile)));

                    tmLicense.LicenseType = entity.PMLicenseType;
                    tmLicense.LicenseStatus = licenseInfo.Status;

                    return new KeyValuePair<string, IEntityLicense>(null, tmLicense);
                case PMUserLicense entity:
                    var pmLicenseExists = await _DbContext.ProcessMiningLicenses.FirstOrDefaultAsync(f => f.LicenseUID == entity.ID);
                    if (pmLicenseExists != null)
                        return new KeyValuePair<string, IEntityLicense>(_sharedLocalizer["PMLicenseExistsError"], null);

                    ProcessMiningLicense pmLicense = new ProcessMiningLicense()
                    {
                        Name = licenseName,
                        LicenseUID = entity.ID,
                        StartDate = entity.StartDate.ToUniversalTime(),
                        EndDate = entity.StopDate.ToUniversalTime(),
                        LicenseFile = licenseBase64String
                    };

                    // Same hashing as the other branches, so equal files give equal hashes
                    // whatever their kind.
                    pmLicense.LicenseHash = Convert.ToBase64String(System.Security.Cryptography.MD5.Create()
                                                                .ComputeHash(Convert.FromBase64String(pmLicense.LicenseFile)));

                    pmLicense.LicenseType = entity.PMLicenseType;
                    pmLicense.LicenseStatus = licenseInfo.Status;

                    return new KeyValuePair<string, IEntityLicense>(null, pmLicense);
                default:
                    // Reached for a null entity or for any type other than the three handled
                    // above.
                    return new KeyValuePair<string, IEntityLicense>(_sharedLocalizer["InvalidLicenseMessage"], null);
            }
        }
    }
}
