/*
 * Packs a PSExportModel into a .pmc zip archive, returned either as a byte array or written
 * straight to a file. Both routes write two entries, each serialized by its own XmlSerializer:
 * main.xml from the content-types index, and pm/configuration.xml from the configuration. No map
 * entries are written here. SaveBytesToFile can write such a byte array to disk.
 */
using WelveLia.PmmCore.Schema;
using WelveLia.PmmTools.Helpers;
using WelveLia.Shared.Interfaces;
using System.IO.Compression;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace WelveLia.PmmTools
{
    public class PSModelToPmcExport : IExport
    {
        /// <summary>
        /// Appends .pmc to the name and replaces any existing file. Failure is reported through the
        /// return value and a console message, not an exception.
        /// </summary>
        public static bool SaveBytesToFile(string fileName, byte[] bytes)
        {
            var filePath = fileName + ".pmc";

            try
            {
                // Сохранение байтового массива в файл
                using (FileStream fs = new FileStream(filePath, FileMode.Create))
                {
                    fs.Write(bytes, 0, bytes.Length);
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка при сохранении файла: {ex.Message}");
                return false;
            }
        }


        public async Task<byte[]> GetExportFileByteArray(object data)
        {
            // Anything that is not a PSExportModel, null included, yields an empty array.
            var exDocument = data as PSExportModel;

            if(exDocument != null)
                using (var memoryStream = new MemoryStream())
                {
                    // leaveOpen is true so the memory stream survives disposal of the archive.
                    // ToArray is called only after the archive block ends, once the zip's central
                    // directory has been written.
                    using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                    {
                        using (var entryStream = archive.CreateEntry("main.xml").Open())
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(Types));
                            serializer.Serialize(entryStream, exDocument.Types);
                        }

                        using (var entryStream = archive.CreateEntry($"pm/configuration.xml").Open())
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(Configuration));
                            serializer.Serialize(entryStream, exDocument.Configuration);
                        }
                    }

                    return memoryStream.ToArray();
                }
            return [];
        }


        private static XElement ConvertToXElement(ExportMap exportMap)
        {
            var exportMapElement = new XElement("Map")
                .AddAttributes(exportMap);

            foreach (var node in exportMap.Nodes.Select(node => new XElement(node.Type).AddAttributes(node)))
            {
                exportMapElement.Add(node);
            }

            return exportMapElement;
        }


        /// <summary>
        /// Each part is first serialized into a memory buffer, rewound with Seek, then copied into
        /// its entry. Unlike SaveBytesToFile, exceptions propagate, and the method returns true
        /// whenever it returns. ZipFile.Open in Create mode fails if the .pmc file already exists.
        /// </summary>
        public static bool SaveToFile(string fileName, PSExportModel document)
        {
            XmlSerializer typesSerializer = new XmlSerializer(typeof(Types));
            XmlSerializer configSerializer = new XmlSerializer(typeof(Configuration));

            using (ZipArchive archive = ZipFile.Open(fileName + ".pmc", ZipArchiveMode.Create))
            {
                using (var memoryStream = new MemoryStream())
                {
                    typesSerializer.Serialize(memoryStream, document.Types);
                    using (var awesome = archive.CreateEntry($"main.xml").Open())
                    {
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        memoryStream.CopyTo(awesome);
                    }
                }

                using (var memoryStream = new MemoryStream())
                {
                    configSerializer.Serialize(memoryStream, document.Configuration);
                    using (var awesome = archive.CreateEntry($"pm/configuration.xml").Open())
                    {
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        memoryStream.CopyTo(awesome);
                    }
                }
            }

            return true;
        }
    }
}
