using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using WelveLia.Application.Common.Interfaces;

namespace WelveLia.Infrastructure.Auditing
{
    /// <summary>
    /// Keeps track the changes that made to an entity during its lifecycle.
    /// </summary>
    public class AuditTrail
    {
        private readonly ISerializerService _serializer;

        /// <summary>
        /// Collects one entity's changes. ToTrail stamps the row with the current UTC time and
        /// serialises the collected values.
        /// </summary>
        public AuditTrail(EntityEntry entry, ISerializerService serializer)
        {
            Entry = entry;
            _serializer = serializer;
        }

        public EntityEntry Entry { get; }
        public Guid UserId { get; set; }
        public string TableName { get; set; }
        /// <summary>
        /// Stored as the enum member name in Trail.Type.
        /// </summary>
        public TrailType TrailType { get; set; }

        public bool HasTemporaryProperties => TemporaryProperties.Count > 0;

        [NotMapped] public Dictionary<string, object> KeyValues { get; } = new();
        public Dictionary<string, object> OldValues { get; } = new();
        public Dictionary<string, object> NewValues { get; } = new();
        public List<PropertyEntry> TemporaryProperties { get; } = new();
        public List<string> ChangedColumns { get; } = new();
        public Guid? TransactionId { get; set; }
        public string UserName { get; set; }
        public string OperationResult { get; set; }
        public string Message { get; set; }
        public string OperationObjectName { get; set; }

        /// <summary>
        /// Transforms this object into the Audit object tobe inserted in the database.
        /// This function should be called after SaveChanges so the primary keys of the added entities are already retrieved
        /// </summary>
        /// <returns>Instnce of the Audit to be inserted in the Database. Representation of this trail.</returns>
        public Trail ToTrail() => new()
        {
            UserId = UserId,
            Type = TrailType.ToString(),
            TableName = TableName,
            TransactionId = TransactionId,
            DateTime = DateTime.UtcNow,
            PrimaryKey = _serializer.Serialize(KeyValues),
            OldValues = OldValues.Count == 0 ? null : SerializeDictionary(OldValues),
            NewValues = NewValues.Count == 0 ? null : SerializeDictionary(NewValues),
            AffectedColumns = ChangedColumns.Count == 0 ? null : _serializer.Serialize(ChangedColumns),
            UserName = UserName,
            OperationResult = OperationResult,
            Message = Message,
            OperationObjectName = OperationObjectName
        };

        /// <summary>
        /// LTree values are stored as their string form; other values pass through unchanged.
        /// ToTrail stores empty old values, new values and column lists as null, but always
        /// serialises the key values.
        /// </summary>
        private string SerializeDictionary(Dictionary<string, object> dictionary)
        {
            var dict = new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> keyValuePair in dictionary)
            {
                if (keyValuePair.Value is Microsoft.EntityFrameworkCore.LTree ltree)
                {
                    dict[keyValuePair.Key] = ltree.ToString();
                }
                else
                {
                    dict[keyValuePair.Key] = keyValuePair.Value;
                }
            }

            return _serializer.Serialize(dict);
        }
    }
}
