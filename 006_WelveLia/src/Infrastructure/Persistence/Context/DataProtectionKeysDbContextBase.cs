/*
 * A base context that implements IDataProtectionKeyContext, through which ASP.NET Core's EF key
 * store reads and writes keys in DataProtectionKeys. The protected constructor takes untyped
 * options so subclasses can pass their own.
 */
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Infrastructure.Persistence.Context;
public abstract class DataProtectionKeysDbContextBase : DbContext, IDataProtectionKeyContext
{
    public DataProtectionKeysDbContextBase(DbContextOptions<DataProtectionKeysDbContextBase> options)
    : base(options) { }
    protected DataProtectionKeysDbContextBase(DbContextOptions options) : base(options) { }
    public DbSet<DataProtectionKey> DataProtectionKeys { get; set; }
}
