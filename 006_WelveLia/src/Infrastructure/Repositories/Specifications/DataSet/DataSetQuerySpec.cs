/*
 * Builds a data set query step by step. Each With method adds eager loads or a filter to the
 * shared Query and returns the same instance, so the calls chain in any order. Because the
 * instance is changed in place, one spec object gathers everything chained onto it.
 */
using Ardalis.Specification;

using WelveLia.Domain.ProcessModeling.Entities.DataSets;

using System.Linq.Expressions;

namespace WelveLia.Infrastructure.Repositories.Specifications.DataSet
{
    public sealed class DataSetQuerySpec : Specification<Domain.ProcessModeling.Entities.DataSets.DataSet>
    {
        public DataSetQuerySpec WithChild()
        {
            // ThenInclude continues from the most recent Include, so ChildRelationships is
            // included a second time to reach ParentFields alongside ChildFields.
            Query.Include(iv => iv.ChildRelationships)
                .ThenInclude(riv => riv.ChildFields)
                .Include(iv => iv.ChildRelationships)
                .ThenInclude(riv => riv.ParentFields);
            return this;
        }

        public DataSetQuerySpec WithParent()
        {
            // Mirrors WithChild, but loads both field collections under ParentRelationships.
            Query.Include(iv => iv.ParentRelationships)
                .ThenInclude(riv => riv.ChildFields)
                .Include(iv => iv.ParentRelationships)
                .ThenInclude(riv => riv.ParentFields);
            return this;
        }

        public DataSetQuerySpec WithFieldsRelationships()
        {
            // Uses the same pattern: Fields is included four times, once for each relationship
            // collection loaded on every field.
            Query.Include(iv => iv.Fields)
             .ThenInclude(riv => riv.ChildRelationships)
                .Include(iv => iv.Fields)
             .ThenInclude(riv => riv.ParentRelationships)
                .Include(iv => iv.Fields)
             .ThenInclude(riv => riv.RelationDatasetChildFieldRelationships)
                .Include(iv => iv.Fields)
             .ThenInclude(riv => riv.RelationDatasetParentFieldRelationships);
            return this;
        }

        public DataSetQuerySpec WithChildDataSetFields()
        {
            // Loads three levels: each child relationship, its child data set, and that data set's
            // fields.
            Query.Include(iv => iv.ChildRelationships)
               .ThenInclude(riv => riv.ChildDataSet)
               .ThenInclude(riv => riv.Fields);
            return this;
        }

        public DataSetQuerySpec WithFields()
        {
            Query.Include(iv => iv.Fields);
            return this;
        }

        public DataSetQuerySpec WithWhere(Expression<Func<Domain.ProcessModeling.Entities.DataSets.DataSet, bool>> predicate)
        {
            // Repeated calls add more predicates, and a row must satisfy all of them.
            Query.Where(predicate);
            return this;
        }
    }

}
