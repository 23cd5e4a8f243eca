/*
 * Mutable request carrying a parent key, a collection of binding key strings, and field and table
 * Guid identifiers.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.InputModels
{
    public class BindValuesRequest
    {
        public string ParentKeyId { get; set; }
        public IReadOnlyCollection<string> BindingKeys { get; set; }
        public Guid KeyFieldId { get; set; }
        public Guid BindingFieldId { get; set; }
        public Guid TableId { get; set; }
    }
}
