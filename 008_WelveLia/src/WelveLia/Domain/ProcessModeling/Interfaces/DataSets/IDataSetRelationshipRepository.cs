using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Domain.ProcessModeling.Interfaces.DataSets;

public interface IDataSetRelationshipRepository : IRepository<DataSetRelationship>;
