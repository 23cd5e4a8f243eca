/*
 * Packs a PSExportModel into a .pmm zip archive, returned either as a byte array or written
 * directly to a file. GetExportFileByteArray writes three kinds of entry: main.xml from the
 * content-types index, pm/configuration.xml from the configuration, and one pm/maps entry named
 * after each map that has nodes. SaveToFile writes only the first two entries. SaveBytesToFile can
 * write such a byte array to disk.
 */
using WelveLia.PmmCore.Schema;
using WelveLia.PmmTools.Helpers;
using WelveLia.Shared.Interfaces;
using System.IO.Compression;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace WelveLia.PmmTools
{
    public class PSModelToPmmExport : IExport
    {
        /// <summary>
        /// Appends .pmm to the name and overwrites an existing file. Any exception becomes a false
        /// return plus a console message.
        /// </summary>
        public static bool SaveBytesToFile(string fileName, byte[] bytes)
        {
            var filePath = fileName + ".pmm";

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
            // A null argument, or one that is not a PSExportModel, returns an empty array instead
            // of throwing.
            var exDocument = data as PSExportModel;

            if(exDocument != null)
                using (var memoryStream = new MemoryStream())
                {
                    // leaveOpen true keeps the memory stream usable after the archive is disposed.
                    // The bytes are read only after that point, so the finished zip is returned,
                    // central directory included.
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

                        // A null map list is treated as empty.
                        foreach (var map in exDocument.Maps ?? Enumerable.Empty<ExportMap>())
                        {
                            // Maps whose Nodes list is null or empty are skipped; three maps with
                            // node counts 2, 0 and 5 give two map entries.
                            if(map.Nodes is not { Count: > 0 })
                                continue;
                            
                            // The map name goes into the entry path unchanged, so two maps sharing
                            // a name produce two entries with the same path.
                            using (var entryStream = archive.CreateEntry($"pm/maps/{map.Name}.xml").Open())
                            {
                                XmlSerializer serializer = new XmlSerializer(typeof(ExportMap));
                                serializer.Serialize(entryStream, map);
                            }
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
        /// Buffers each serialized part in memory, rewinds it and copies it into a new entry; maps
        /// are not written. ZipFile.Open in Create mode fails if the .pmm file already exists, and
        /// errors propagate instead of becoming a false return.
        /// </summary>
        public static bool SaveToFile(string fileName, PSExportModel document)
        {
            XmlSerializer typesSerializer = new XmlSerializer(typeof(Types));
            XmlSerializer configSerializer = new XmlSerializer(typeof(Configuration));

            using (ZipArchive archive = ZipFile.Open(fileName + ".pmm", ZipArchiveMode.Create))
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
