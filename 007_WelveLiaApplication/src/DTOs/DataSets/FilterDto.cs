/*
 * Holds one filter condition: a field name, an operator and a value.
 */
namespace WelveLia.Application.DTOs.DataSets
{
    public class FilterDto
    {
        public string FieldName { get; set; }

        public string Operator { get; set; }

        public string Value { get; set; }
    }
}
