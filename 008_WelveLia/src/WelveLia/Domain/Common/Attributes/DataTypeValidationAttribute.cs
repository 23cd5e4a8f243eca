/*
 * A validation attribute that accepts null and otherwise requires the value's string form to match
 * the data-type regex pattern from SimpleDataSetDataTypes.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using WelveLia.Shared.Constants.BaseTypes;

namespace WelveLia.Domain.Common.Attributes;

public class DataTypeValidationAttribute : ValidationAttribute
{
    public override bool IsValid(object value)
    {
        if (value == null) return true;
        return Regex.IsMatch(value.ToString()!, SimpleDataSetDataTypes.DataTypeRegExPattern);
    }
}
