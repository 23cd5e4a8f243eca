/*
 * Persisted audit row produced by AuditTrail.ToTrail, which fills Type from the TrailType name and
 * stores PrimaryKey, OldValues, NewValues and AffectedColumns as serialized strings, leaving the
 * last three null whenever their source collection is empty.
 */
using WelveLia.Domain.Common.Entities;
using System;

namespace WelveLia.Infrastructure.Auditing
{
    public class Trail : BaseEntity
    {
        public Guid UserId { get; set; }
        public string Type { get; set; }
        public string? TableName { get; set; }
        public DateTime DateTime { get; set; }
        public string? OldValues { get; set; }
        public string? NewValues { get; set; }
        public string? AffectedColumns { get; set; }
        public string? PrimaryKey { get; set; }
        public Guid? TransactionId { get; set; }
        public string UserName { get; set; }
        public string OperationResult { get; set; }
        public string Message { get; set; }
        public string? OperationObjectName { get; set; }
    }
}
