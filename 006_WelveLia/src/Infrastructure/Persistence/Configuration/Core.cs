using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.Common.Entities.Notification;
using WelveLia.Domain.Core.Customs.Entities;
using WelveLia.Domain.Core.Logging.Entities;
using WelveLia.Domain.Core.NeoGraphs.Descriptors.Interfaces;
using WelveLia.Domain.Core.Process.Entities;
using WelveLia.Domain.Core.Process.Entities.Attributes;

namespace WelveLia.Infrastructure.Persistence.Configuration
{
    /// <summary>
    /// Implements no IEntityTypeConfiguration, so it adds nothing to the model when configurations
    /// are applied from the assembly.
    /// </summary>
    public class Core
    {
    }
}
