/*
 * Logs before and after the table management service's own initialisation and passes the
 * cancellation token through.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.TableManagement;

namespace WelveLia.Infrastructure.Persistence.Initialization
{
    public class DataSetSchemasInitializer
    {
        private readonly ITableManagementService _tableManagementService;
        private readonly ILogger<DataSetSchemasInitializer> _logger;

        public DataSetSchemasInitializer(
            ITableManagementService tableManagementService,
            ILogger<DataSetSchemasInitializer> logger)
        {
            _tableManagementService = tableManagementService;
            _logger = logger;
        }

        public async Task InitializeAsync(CancellationToken cToken = default)
        {
            _logger.LogInformation("Начало инициализации схем наборов данных");
            // If the service throws, the exception propagates and the completion message is never
            // logged.
            await _tableManagementService.InitializeAsync(cToken);
            _logger.LogInformation("Схемы наборов данных успешно инициализированы");
        }
    }
}
