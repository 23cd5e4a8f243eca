/*
 * Runs every custom seeder once, in ascending Priority order, and logs the time taken by the whole
 * batch. Seeders come from dependency injection when the runner is built with a service provider.
 * Otherwise they come from an assembly scan done by the second constructor, which leaves the
 * provider null. Each seeder has its own try/catch, so a failure is logged and the loop moves on
 * to the next one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Infrastructure.Persistence.Initialization
{
    public class CustomSeederRunner
    {
        readonly IServiceProvider _serviceProvider;
        private readonly List<ICustomSeeder> _seeders;
        private readonly ILogger<CustomSeederRunner> _logger;

        public CustomSeederRunner(IServiceProvider serviceProvider, ILogger<CustomSeederRunner> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public async Task RunSeedersAsync(PSDatabaseContext masterDbContext, CancellationToken cancellationToken)
        {
            // A non-null provider decides the source. GetServices yields a fresh list on each
            // call, while the reflected list is the field itself and is sorted in place.
            List<ICustomSeeder> seeders = _serviceProvider is not null
                ? _serviceProvider.GetServices<ICustomSeeder>().ToList()
                : _seeders;

            Stopwatch stopwatch = Stopwatch.StartNew();
            // The comparison is ascending, so priorities 5, 1 and 3 run in the order 1, 3, 5.
            seeders.Sort((ICustomSeeder u1, ICustomSeeder u2) => u1.Priority.CompareTo(u2.Priority));

            foreach (ICustomSeeder seeder in seeders)
            {
                try
                {
                    await seeder.InitializeAsync(masterDbContext, cancellationToken);
                }
                catch (Exception ex)
                {
                   // Only the message is passed to the logger, not the exception object.
                   // Cancellation exceptions are caught here too, so the loop continues with the
                   // next seeder.
                   _logger.LogError("Ошибка сидера: {name} {message}", seeder.ToString(), ex.Message);
                }
            }

            stopwatch.Stop();
            _logger.LogInformation("Закончено выполнение инициализации у сидеров {time}", stopwatch.Elapsed);
        }

        public CustomSeederRunner(ILogger<CustomSeederRunner> logger, Assembly? assembly = null, params object[] args)
        {
            _logger = logger;

            // Without an explicit assembly, the scan covers the assembly that contains this
            // runner.
            if (assembly is null)
            {
                assembly = Assembly.GetExecutingAssembly();
            }

            // Находим все классы, которые наследуются от CustomSeeder
            _seeders = assembly.GetTypes()
                        .Where(t => typeof(CustomSeeder).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface) // Исключаем ICustomSeeder
                        .Select(t =>
                        {
                            try
                            {
                                // args must match a constructor of the seeder type. If none does,
                                // the MissingMethodException leads to a parameterless attempt, and
                                // any other failure drops the type by returning null.
                                return (ICustomSeeder?)Activator.CreateInstance(t, args);
                            }
                            catch (MissingMethodException)
                            {
                                try
                                {
                                    return (CustomSeeder?)Activator.CreateInstance(t);
                                }
                                catch
                                {
                                    return null;
                                }
                            }
                            catch
                            {
                                return null;
                            }
                        })
                        .Where(s => s is not null)
                        .ToList();
        }
    }
}
