using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;

namespace WelveLia.Domain.Interfaces;

public interface IApprovalTemplateRepository : IRepository<ApprovalTemplate>;
