/*
 * Holds everything one export writes: the configuration, an optional list of maps, and a
 * content-types index built from them in the constructor. The exporters serialize each part as a
 * separate archive entry, and Types becomes main.xml.
 */
using WelveLia.PmmCore.Schema;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace WelveLia.PmmTools
{
    public class PSExportModel
    {
        [XmlElement("Configuration")]
        public Configuration  Configuration { get; private set; }

        [XmlArray("Maps"), XmlArrayItem("Map")]
        public List<ExportMap>? Maps { get; private set; }

        [XmlElement("Types", Namespace = "")]
        public Types Types { get; private set; }

        /// <summary>
        /// The constructor is private, so this is the only way to build the model, and Types is
        /// computed once here from the maps passed in.
        /// </summary>
        public static PSExportModel Create(Configuration configuration, List<ExportMap>? maps) => new(configuration, maps);

        /// <summary>
        /// Конструтор модели для экпорта в pmm и pmc
        /// </summary>
        private PSExportModel(Configuration configuration, List<ExportMap>? maps)
        {
            Types = new Types { ContentType = "http://schemas.openxmlformats.org/package/2006/content-types" };
            Types.Overrides = new List<Override>
            {
                new Override { PartName = $"/pm/configuration.xml", ContentType = "application/xml" }
            };
            // Adds one override per map, so a map named Route gives /pm/maps/Route.xml; with null
            // maps only the configuration override is listed.
            maps?.ForEach(map => Types.Overrides.Add(new Override
            {
                PartName = $"/pm/maps/{map.Name}.xml",
                ContentType = "application/xml"
            }));

            Configuration = configuration;
            Maps = maps;
        }
    }
}
