using System.Text.Json.Serialization;

namespace WelveLia.ViewModels
{
    /// <summary>
    /// Модель представления параметров бизнес-процесса.
    /// </summary>
    public class BpViewModel
    {
        /// <summary>
        /// Список свойств бизнес-процесса.
        /// </summary>
        public List<BpPropViewModel> Props { get; set; } = null!;

        /// <summary>
        /// Список реестров точек и задач бизнес-процесса.
        /// </summary>
        public List<RegistryRow> Data { get; set; } = [];
    }

    /// <summary>
    /// Строка реестра точек и задач.
    /// </summary>
    public sealed class RegistryRow
    {
        /// <summary>
        /// Идентификатор реестра.
        /// </summary>
        [JsonPropertyName("id")]
        public required Guid Id { get; set; }

        /// <summary>
        /// Уровень строки в реестре.
        /// </summary>
        [JsonPropertyName("level")]
        public required int Level { get; set; }

        /// <summary>
        /// Идентификатор родительской строки.
        /// </summary>
        [JsonPropertyName("parentId")]
        public string ParentId { get; set; } = string.Empty;

        /// <summary>
        /// Тип элемента (true - задача, false - точка).
        /// </summary>
        [JsonPropertyName("isTask")]
        public required bool IsTask { get; set; }

        /// <summary>
        /// Идентификатор карты, связанной с элементом реестра.
        /// </summary>
        [JsonPropertyName("mapId")]
        public required Guid MapId { get; set; }

        /// <summary>
        /// Дополнительные свойства из БД.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> Properties { get; set; } = [];
    }

    /// <summary>
    /// Модель представления параметра (свойства) бизнес-процесса.
    /// </summary>
    public record BpPropViewModel
    {
        /// <summary>
        /// Идентификатор типа свойства.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Имя типа свойства.
        /// </summary>
        public string Name { get; set; } = null!;

        /// <summary>
        /// Отображаемое имя свойства.
        /// </summary>
        public string? DisplayName { get; set; } = null!;

        /// <summary>
        /// Тип свойства.
        /// </summary>
        public string Type { get; set; } = null!;

        /// <summary>
        /// Идентификатор типа свойства.
        /// </summary>
        public required int TypeId { get; init; }

        /// <summary>
        /// Имя базового типа для свойства без типа.
        /// </summary>
        public string? BaseType { get; set; }

        /// <summary>
        /// Скрыто ли свойства?
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// Является ли свойство каскадным.
        /// </summary>
        public bool IsCascadeProperty { get; set; }

        /// <summary>
        /// Является ли свойство наследуемым.
        /// </summary>
        public bool IsInheritance { get; set; }

        /// <summary>
        /// Является ли свойство системным.
        /// </summary>
        public bool IsSystem { get; set; }
    }
}
