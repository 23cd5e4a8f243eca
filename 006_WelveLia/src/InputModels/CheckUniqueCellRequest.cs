/*
 * Request asking whether a string value is unique for the field with the given Id.
 */
using System;

namespace WelveLia.InputModels
{
    public class CheckUniqueCellRequest
    {
        public Guid FieldId { get; set; }
        public string Value { get; set; }
    }
}
