/*
 * Builds a query over data set relationships by chaining calls. WithWhere adds a filter, and each
 * With...Fields method eager-loads one field collection of the relationship on the same mutable
 * spec, which is then returned to the caller.
 */
using Ardalis.Specification;

using WelveLia.Domain.ProcessModeling.Entities.DataSets;

using System.Linq.Expressions;

namespace WelveLia.Infrastructure.Repositories.Specifications.DatasetRelationship
{
    public class DatasetRelationshipQuerySpec : Specification<DataSetRelationship>
    {
        public DatasetRelationshipQuerySpec WithWhere(Expression<Func<Domain.ProcessModeling.Entities.DataSets.DataSetRelationship, bool>> predicate)
        {
            // Several calls add several predicates, and each one must hold.
            Query.Where(predicate);
            return this;
        }

        public DatasetRelationshipQuerySpec WithParentFields()
        {
            Query.Include(x => x.ParentFields);
            return this;
        }

        public DatasetRelationshipQuerySpec WithChildFields()
        {
            Query.Include(x => x.ChildFields);
            return this;
        }

        /// <summary>
        /// The RelationDataset collections are navigations separate from ParentFields and
        /// ChildFields, so loading one pair does not load the other.
        /// </summary>
        public DatasetRelationshipQuerySpec WithRelationDatasetParentFields()
        {
            Query.Include(x => x.RelationDatasetParentFields);
            return this;
        }

        public DatasetRelationshipQuerySpec WithCRelationDatasetChildFields()
        {
            Query.Include(x => x.RelationDatasetChildFields);
            return this;
        }
    }
}
