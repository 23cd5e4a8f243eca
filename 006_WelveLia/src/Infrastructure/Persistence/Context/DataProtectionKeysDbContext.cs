/*
 * A concrete context for stored data-protection keys. It only passes its typed options to the
 * base, which owns the key set.
 */
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Infrastructure.Persistence.Context;

public class DataProtectionKeysDbContext : DataProtectionKeysDbContextBase
{
    public DataProtectionKeysDbContext(DbContextOptions<DataProtectionKeysDbContext> options)
        : base(options)
    {
    }
}
