/*
 * Reads a .pmm archive and turns it into an import model. ReadAndProcessFile checks the path and
 * opens the file. GetImportModel then merges every XML entry into one XML document and
 * deserializes that document as a ProcessManagementModel, copying out its configuration and maps.
 * The merge depends on entry order in the archive, because the first XML entry becomes the root
 * that later entries are appended to.
 */
using System.IO.Compression;
using System.Xml.Linq;
using System.Xml.Serialization;
using WelveLia.PmmCore;
using WelveLia.PmmCore.Schema;

namespace WelveLia.PmmTools
{
    public class PSModelFromPmmImport : IImport
    {
        private const string PMM_EXTENSION = ".pmm";
        private const string XML_EXTENSION = ".xml";

        public object ReadAndProcessFile(string filePath)
        {
            Stream data = ReadFile(filePath);
            return GetImportModel(data);
        }

        /// <summary>
        /// Throws when the path does not exist or its extension is not exactly .pmm; the check is
        /// case-sensitive, so .PMM is rejected. The file is opened read-only with read sharing, and
        /// the ZipArchive in GetImportModel closes it when disposed.
        /// </summary>
        public static Stream ReadFile(string filePath) 
        {
            if (!Path.Exists(filePath))
                throw new Exception($"Файл {filePath} - не найден");

            if(Path.GetExtension(filePath) != PMM_EXTENSION)
                throw new Exception($"Формат файла {Path.GetExtension(filePath)} не поддерживается");
            
            return File.Open(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);         
        }

        public PSImportModel GetImportModel(Stream data, bool importChildMaps = false)
        {
            XDocument? doc = null; //тут всё будет собираться в один документ 

            using (var archive = new System.IO.Compression.ZipArchive(data, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // Names are matched case-insensitively, so Map.XML is included; entries with
                    // any other extension are skipped.
                    if (entry.Name.EndsWith(XML_EXTENSION, StringComparison.OrdinalIgnoreCase))
                    {
                        using (var xmlStream = entry.Open())
                        {
                            using (var xmlStreamReader = new StreamReader(xmlStream))
                            {
                                XDocument importDoc = XDocument.Load(xmlStreamReader);
                                // The first XML entry is copied whole, and its root becomes the
                                // container; for every later entry, its root element is appended
                                // as a child of that container.
                                if(doc == null)
                                {
                                    doc = new XDocument(importDoc);
                                    continue;
                                }

                                if(doc.Root == null)
                                    continue;

                                doc.Root.Add(importDoc.Elements());
                            }
                        }
                    }
                }

                XmlSerializer serializer = new XmlSerializer(typeof(ProcessManagementModel));

                ProcessManagementModel? model = null;
                using(var memoryStream = new MemoryStream())
                {
                    // When no XML entry was found, doc is null and nothing is saved; resetting
                    // Position makes the serializer read from the start of whatever was written.
                    doc?.Save(memoryStream);
                    memoryStream.Position = 0;
                    model = (ProcessManagementModel?)serializer.Deserialize(memoryStream);
                }

                return new PSImportModel
                {
                    Configuration = model.Configuration,
                    Maps = model.Maps
                };
            }
        }
    }
}
