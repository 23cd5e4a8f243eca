using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace WelveLia.PmmCore.Schema
{
    /// <summary>
    /// Шаблон свойства для выполнения экспорта.
    /// </summary>
    public class ExportPropertyTemplate
    {
        /// <summary>
        /// Идентификатор свойства.
        /// </summary>
        [XmlAttribute("id")]
        public int Id { get; set; }

        /// <summary>
        /// Имя свойства.
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// Отображаемое имя свойства.
        /// </summary>
        [XmlAttribute("displayName")]
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Значение свойства.
        /// </summary>
        [XmlAttribute("value")]
        [DefaultValue("")]
        public string Value { get; set; }

        /// <summary>
        /// Признак возможности видимости характеристики.
        /// </summary>
        [XmlAttribute("visible")]
        [DefaultValue(true)]
        public bool Visible { get; set; } = true;

        /// <summary>
        /// Группа свойства.
        /// </summary>
        [XmlAttribute("group")]
        public string Group { get; set; } = "main";

        /// <summary>
        /// Признак свойства по умолчанию.
        /// </summary>
        [XmlAttribute("defaultProperty")]
        [DefaultValue(false)]
        public bool DefaultProperty { get; set; }

        /// <summary>
        /// Обязательность заполнения характеристики.
        /// </summary>
        [XmlAttribute("isRequired")]
        [DefaultValue(false)]
        public bool IsRequired { get; set; }

        /// <summary>
        /// Признак множественности характеристики.
        /// </summary>
        [XmlAttribute("isMulti")]
        [DefaultValue(false)]
        public bool IsMulti { get; set; }

        /// <summary>
        /// Идентификатор типа значения характеристики.
        /// </summary>
        [XmlAttribute("typeId")]
        public int TypeId { get; set; }

        /// <summary>
        /// Состав множественной характеристики.
        /// </summary>
        [XmlArray("column")]
        public string[] Columns { get; set; }
    }

    /// <summary>
    /// Модель процесса для экспорта.
    /// </summary>
    [XmlRoot("Types")]
    public class ProcessManagementModel
    {
        /// <summary>
        /// Информация о конфигурации.
        /// </summary>
        [XmlElement("configuration")]
        public Configuration Configuration { get; set; }

        /// <summary>
        /// Информация о мапах.
        /// </summary>
        [XmlElement("Map")]
        public List<ExportMap> Maps { get; set; }
    }

    /// <summary>
    /// Shares the root name "Types" with ProcessManagementModel. Each type needs its own
    /// XmlSerializer, so the root element alone does not tell which shape a document holds.
    /// </summary>
    [XmlRoot("Types")]
    public class Types
    {
        [XmlAttribute("xmlns")]
        public string ContentType { get; set; }

        /// <summary>
        /// XmlElement on a list writes each Override directly under the root, with no wrapping
        /// element.
        /// </summary>
        [XmlElement("Override")]
        public List<Override> Overrides { get; set; }
    }

    /// <summary>
    /// One entry of the Types list, whose two values are both attributes of an Override element.
    /// </summary>
    public class Override
    {
        /// <summary>
        /// XmlSerializer leaves out a null PartName instead of writing an empty attribute.
        /// </summary>
        [XmlAttribute("PartName")]
        public string PartName { get; set; }

        /// <summary>
        /// This attribute belongs to each Override and is independent of Types.ContentType.
        /// </summary>
        [XmlAttribute("ContentType")]
        public string ContentType { get; set; }
    }
}
