/*
 * An empty public class that configures no entity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WelveLia.Infrastructure.Persistence.Configuration
{
    public class Core
    {
    }
}
