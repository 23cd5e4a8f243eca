/*
 * Validates a Group by checking that no other group in the database already has its name.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Infrastructure.Persistence.Context;
using System.Linq;

namespace WelveLia.Application.Validators
{
    public class GroupValidator : AbstractValidator<Group>
    {
        private readonly PSDatabaseContext _db;
        public GroupValidator(PSDatabaseContext db, IStringLocalizer<SharedResource> localizer)
        {
            _db = db;
            RuleFor(x => x.Name).Must((x, y) => UniqueName(x.Name, x.Id)).WithMessage(localizer["NameAlreadyExistsMessage", localizer["Group"]]);
        }

        private bool UniqueName(string name, int id)
        {
            // Loads every group without tracking and filters in memory. A group with the same Id
            // is excluded, so saving an existing group under its own name passes.
            int check = _db.Groups.AsNoTracking().ToList().Where(t => t.Name == name && t.Id != id).Count();
            if (check > 0)
            {
                return false;
            }
            return true;
        }
    }
}
