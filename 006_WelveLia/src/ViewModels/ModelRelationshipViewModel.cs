/*
 * Links a field of a left dataset to a field of a right dataset, each by dataset and field id,
 * with an integer id and a relationship type.
 */
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.ViewModels
{
    public class ModelRelationshipViewModel
    {
        public int Id { get; set; }
        public Guid Left_dataset_id { get; set; }
        public Guid Left_field_id { get; set; }
        public Guid Right_dataset_id { get; set; }
        public Guid Right_field_id { get; set; }

        public ModelRelationshipType Relation_type { get; set; }
    }
}
