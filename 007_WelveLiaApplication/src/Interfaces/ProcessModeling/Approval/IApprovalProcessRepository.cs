using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Approval;

namespace WelveLia.Application.Interfaces.ProcessModeling.Approval;

/// <summary>The repository of approval runs.</summary>
public interface IApprovalProcessRepository : IRepository<ApprovalProcess>
{
}
