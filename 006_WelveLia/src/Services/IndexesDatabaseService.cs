/*
 * Rebuilds indexes in the SchemaNames.BusinessKit schema with PostgreSQL REINDEX, either one named
 * index or every index of one table. Each command runs through the injected context with a
 * 3600-second (one-hour) command timeout.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Persistence.Configuration;
using WelveLia.Infrastructure.Persistence.Context;

using System;
using System.Data.Common;

namespace WelveLia.Services
{
	public class IndexesDatabaseService
    {
        private readonly PSDatabaseContext _db;
        public IndexesDatabaseService(PSDatabaseContext db)
		{
			_db = db;
		}
        public void RebuildIndexByName(string nameIndex)
        {
            // Doubling embedded double quotes keeps the name inside one quoted identifier, so a"b
            // is sent as "a""b".
            string script = $"REINDEX INDEX \"{SchemaNames.BusinessKit}\".\"{nameIndex?.Replace("\"", "\"\"")}\"";
            _db.Database.SetCommandTimeout(3600);
            _db.Database.ExecuteSqlRaw(script);
        }
        public void RebuildIndexesTable(string nameTable)
        {
            // Unlike the single-index rebuild, any failure here is caught and discarded.
            try
            {
                string script = $"REINDEX TABLE \"{SchemaNames.BusinessKit}\".\"{nameTable?.Replace("\"", "\"\"")}\"";
                _db.Database.SetCommandTimeout(3600);
                _db.Database.ExecuteSqlRaw(script);
            }
            catch (Exception) { }

        }
    }
}
