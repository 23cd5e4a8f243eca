using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using WelveLia.VisioTools.Schema;
using WelveLia.VisioTools.Schema.Base;
using WelveLia.VisioTools.Schema.Master;
using WelveLia.VisioTools.Schema.Page;
using WelveLia.VisioTools.VisioConstants.Notations;

namespace WelveLia.VisioTools.Comparison
{
    /// <summary>
    /// Binds masters.xml from the Visio 2012 schema, and elements bind only when the namespace
    /// matches.
    /// </summary>
    [XmlRoot("Masters", Namespace = "http://schemas.microsoft.com/office/visio/2012/main")]
    public class ComparisionMasterData
    {
        [XmlElement("Master")]
        public List<ComparisionMaster> Masters { get; init; } = new();
    }


    public class ComparisionMaster
    {
        private string _name;

        [XmlAttribute("ID")]
        public int Id { get; init; } 

        [XmlAttribute("Name")]
        public string Title { get; init; }

        [XmlAttribute]
        public string NameU
        {
            get => _name;
            // Lower-casing makes the name comparable with the lower-case constants in
            // BpmnConstants.Elements.
            set => _name = value.ToLower();
        }

        [XmlElement("Icon")]
        public string IcoBase64 { get; init; }
    }

    public static class VisioImportComparisionHelper
    {
        /// <summary>
        /// Attempts to generate the comparisions needed for import.
        /// </summary>
        /// <param name="stream">The VSDX file to get the comparisions for.</param>
        public static IReadOnlyCollection<Master> GenerateComparisions(Stream stream)
        {
            try
            {
                VsdxPackage VsdxPackage = PSModelFromVisioImport.DeserializeVsdxPackage(stream);


                var allMasterId = GetAllMasterIds(VsdxPackage);

                // Keeps only masters that some shape on a page uses. Drops list, swimlane,
                // separator, annotation and message masters, and the InnerElements set ignores
                // case.
                var masters = VsdxPackage.MastersInfo
                    .Where(m => allMasterId.Contains(m.ID))
                    .Where(m => !BpmnConstants.Elements.InnerElements.Contains(m.NameU))
                    .ToList();

                return masters.AsReadOnly();
            }
            catch (Exception ex)
            {
                // Any failure, in parsing or otherwise, surfaces with one message, and the cause
                // stays in InnerException.
                throw new Exception("Error while deserializing source file", ex);
            }
        }

        /// <summary>
        /// Gets all master IDs from the VSDX package, including shapes that use InnerElements as their MasterId.
        /// </summary>
        /// <param name="vsdxPackage">The VSDX package to extract master IDs from.</param>
        /// <returns>List of all master IDs found in shapes.</returns>
        private static List<int> GetAllMasterIds(VsdxPackage vsdxPackage)
        {
            var masterIds = new List<int>();

            foreach(PageContent page in vsdxPackage.Pages)
            {
                foreach (Shape shape in page.Shapes)
                {
                    CollectMasterIds(shape, masterIds, vsdxPackage.MastersInfo);
                }
            }

            // A master used by many shapes is listed once.
            return masterIds.Distinct().ToList();
        }

        /// <summary>
        /// Recursively collects master IDs from a shape and its child shapes.
        /// </summary>
        /// <param name="shape">The shape to process.</param>
        /// <param name="masterIds">The list to collect master IDs into.</param>
        /// <param name="masters">The available masters to match shapes against.</param>
        private static void CollectMasterIds(Shape? shape, List<int> masterIds, List<Master> masters)
        {
            // If MasterId is 0, try to find a similar master
            if (shape.MasterId != 0)
            {
                masterIds.Add(shape.MasterId);
            }
            else
            {
                // Use similarity matching to find the most similar master
                var similarMaster = PSModelFromVisioImport.FindSimilarMaster(shape, masters);
                
                // A null result means no master resembles the shape, so no similar master is added
                // for it.
                if (similarMaster != null)
                {
                    masterIds.Add(similarMaster.Value);
                }
            }
            
            masterIds.Add(shape.MasterId);

            // Process child shapes recursively
            if (shape.Shapes != null)
            {
                // Recursion follows group nesting, so shapes inside groups are counted too.
                foreach (var childShape in shape.Shapes)
                {
                    CollectMasterIds(childShape, masterIds, masters);
                }
            }
        }
    }
}
