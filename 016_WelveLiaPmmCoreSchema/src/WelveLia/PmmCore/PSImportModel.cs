using WelveLia.PmmCore.Schema;
using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace WelveLia.PmmCore;

/// <summary>
/// System.Text.Json skips Configuration, so a JSON payload holds only Maps, and Configuration stays
/// null after a JSON import.
/// </summary>
public class PSImportModel
{
    /// <summary>
    /// Инкапсулированный контейнер, позволяющий установить ссылки между конфигурациями изображений и соединителей из разных карт процессов
    /// </summary>
    [JsonIgnore]
    public Configuration Configuration { get; set; }
    
    /// <summary>
    /// Список карт процессов
    /// </summary>
    [SwaggerSchema("Список импортируемых/экспортируемых карты процессов")]
    public List<ExportMap> Maps { get; set; }
}
