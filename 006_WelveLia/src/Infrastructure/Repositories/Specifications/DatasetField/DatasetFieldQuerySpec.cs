/*
 * Builds a query over data set fields whose only option, WithWhere, adds a filter predicate and
 * returns the same spec so calls can chain.
 */
using Ardalis.Specification;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

using System.Linq.Expressions;

namespace WelveLia.Infrastructure.Repositories.Specifications.DatasetField
{
    public class DatasetFieldQuerySpec : Specification<DataSetField>
    {
        public DatasetFieldQuerySpec WithWhere(Expression<Func<DataSetField, bool>> predicate)
        {
            Query.Where(predicate);
            return this;
        }
    }
}
