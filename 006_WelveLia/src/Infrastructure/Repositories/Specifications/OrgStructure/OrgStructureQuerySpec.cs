/*
 * Builds an Ardalis specification for loading organizational structures, with each method adding
 * eager-load paths or a filter to the same Query and returning the instance so calls can be
 * chained. Callers pick only the navigation branches they need.
 */
using Ardalis.Specification;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using System;
using System.Linq.Expressions;

namespace WelveLia.Infrastructure.Repositories.Specifications.OrgStructure;

internal sealed class OrgStructureQuerySpec : Ardalis.Specification.Specification<OrganizationalStructure>
{
	public OrgStructureQuerySpec WithChild()
	{
		// A ThenInclude chain follows a single path, so reaching both ChildFields and ParentFields
		// under ChildRelationships needs two chains sharing the same prefix.
		Query.Include(v => v.DataSets).ThenInclude(v => v.ChildRelationships).ThenInclude(v => v.ChildFields);
		Query.Include(v => v.DataSets).ThenInclude(v => v.ChildRelationships).ThenInclude(v => v.ParentFields);
		return this;
	}
	public OrgStructureQuerySpec WithParent()
	{
		Query.Include(v => v.DataSets).ThenInclude(v => v.ParentRelationships).ThenInclude(v => v.ChildFields);
		Query.Include(v => v.DataSets).ThenInclude(v => v.ParentRelationships).ThenInclude(v => v.ParentFields);
		return this;
	}
	public OrgStructureQuerySpec WithFields()
	{
		// Each of the four field relationship collections needs its own Include chain from
		// DataSets through Fields.
		Query.Include(v => v.DataSets).ThenInclude(v => v.Fields).ThenInclude(x => x.ChildRelationships);
		Query.Include(v => v.DataSets).ThenInclude(v => v.Fields).ThenInclude(x => x.ParentRelationships);
		Query.Include(v => v.DataSets).ThenInclude(v => v.Fields).ThenInclude(x => x.RelationDatasetChildFieldRelationships);
		Query.Include(v => v.DataSets).ThenInclude(v => v.Fields).ThenInclude(x => x.RelationDatasetParentFieldRelationships);
		return this;
	}

	public OrgStructureQuerySpec WithDataSet()
	{
		Query.Include(v => v.DataSets);
		return this;
	}
	public OrgStructureQuerySpec WithWhere(Expression<Func<OrganizationalStructure, bool>> predicate)
	{
		// Each call adds another Where clause rather than replacing earlier ones, so repeated
		// calls narrow the result to rows matching all predicates.
		Query.Where(predicate);
		return this;
	}
}
