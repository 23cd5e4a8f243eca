using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Licensing;
using System;
using System.Linq;

namespace WelveLia.Services.Core.License;

/// <summary>
/// Thread-safe cached implementation of ILicenseConfigProvider
/// Loads license configuration once and caches it for the application lifetime
/// </summary>
public class CachedLicenseConfigProvider : ILicenseConfigProvider
{
	private static readonly object Lock = new object();
	private PSDatabaseContext tar;
	private static PSLicenseConfig _cachedConfig;
	private static volatile bool _isLoaded;

	/// <summary>
	/// The context is kept per instance. Only the instance that first fills the shared static cache
	/// ever queries it.
	/// </summary>
	public CachedLicenseConfigProvider(PSDatabaseContext db)
    {
        tar = db;
	}

	public string GetLicenseUid()
    {
        var config = GetLicenseConfig();
        // This is null when the licence table has no rows.
        return config?.LicenseUID;
	}

    public PSLicenseConfig GetLicenseConfig()
    {
        // Fast path - if already loaded, return cached value
        if (_isLoaded)
        {
            return _cachedConfig;
        }

        // Thread-safe initialization (only runs once)
        lock (Lock)
        {
            // Double-check after acquiring lock
            if (_isLoaded)
            {
                return _cachedConfig;
            }

            // FirstOrDefault gives null on an empty table. That null is cached too, so the table
            // is not read again until InvalidateCache runs.
            _cachedConfig = tar.PSLicenseConfigs.FirstOrDefault();
            // The flag is set after the config is stored. A fast-path reader that sees true then
            // also sees the stored config.
            _isLoaded = true;
        }

        return _cachedConfig;
	}

    /// <summary>
    /// Manually invalidate the cache
    /// </summary>
    public void InvalidateCache()
	{
		lock (Lock)
		{
			_cachedConfig = null;
			_isLoaded = false;
		}
	}
}
