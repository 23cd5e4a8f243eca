/*
 * Validates a connector type by accepting only the exact strings step, straight or smoothstep, and
 * returning an error result for anything else.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.PmmCore.Schema.Attributes
{
    /// <summary>
    /// Атрибут, разрешающий доступные типы коннектора.
    /// </summary>
    public class AvailableConnectorType : ValidationAttribute
    {
        /// <inheritdoc/>
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var typeValue = value as string;
            // Matching is case-sensitive, so "Step" fails; a null or non-string value becomes null
            // through the as cast and is rejected.
            if (!(typeValue == "step" || typeValue == "straight" || typeValue == "smoothstep"))
            {
                return new ValidationResult("Недопустимое значение для свойства Type. Допустимые значения: step, straight, smoothstep.");
            }

            return ValidationResult.Success;
        }
    }
}
