/*
 * Keeps one prototype of every concrete data handler in the handlers' assembly and hands out fresh
 * instances by data source type. The static constructor finds these types by reflection and builds
 * each one once; lookups then copy the matching prototype, so each caller gets a new object
 * instead of the registered one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.Handlers.DataHandlers
{
    public static class DataHandlerHelper
    {
        internal static List<AbstractDataHandler> AllDataHandlers { get; }

        static DataHandlerHelper()
        {
            AllDataHandlers = new List<AbstractDataHandler>();
            var myAssembly = typeof(AbstractDataHandler).Assembly;
            // Each matched type needs a public parameterless constructor, since it is built here
            // and again by Copy.
            Type[] types = myAssembly.GetTypes().Where(w => !w.IsAbstract && typeof(AbstractDataHandler).IsAssignableFrom(w) && w != typeof(AbstractDataHandler)).ToArray();
            foreach (var type in types)
            {
                var dataHandler = type.GetConstructor(Type.EmptyTypes).Invoke(null) as AbstractDataHandler;
                AllDataHandlers.Add(dataHandler);
            }
        }

        public static AbstractDataHandler GetDataHandlerByType(DataSourceType dataSourceType)
        {
            // If no handler reports this type, FirstOrDefault returns null and the Copy call
            // throws.
            var dataHandler = AllDataHandlers.FirstOrDefault(f => f.Type == dataSourceType);
            var result = dataHandler.Copy();
            return result;
        }

        public static List<DataSourceType> GetDataSourceTypes()
        {
            // Only handlers that also implement IDataSource are listed.
            var datasets = AllDataHandlers.Where(w=>w is IDataSource);
            return datasets.Select(s => s.Type).ToList();
        }
    }
}
