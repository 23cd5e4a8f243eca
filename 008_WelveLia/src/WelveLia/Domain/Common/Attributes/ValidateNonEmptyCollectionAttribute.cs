/*
 * A validation attribute that fails only when the value is an ICollection with zero items, naming
 * the member by its display name.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.Common.Attributes;

public class ValidateNonEmptyCollectionAttribute : ValidationAttribute
{
    protected override ValidationResult IsValid(object? value, ValidationContext validationContext)
    {
        // Null passes, and so does any value that is not an ICollection, such as a plain
        // IEnumerable. Only an empty ICollection fails.
        if (value is not ICollection collection || collection.Count != 0)
        {
            return ValidationResult.Success;
        }

        return new ValidationResult($"The collection '{validationContext.DisplayName}' cannot be empty.");
    }
}
