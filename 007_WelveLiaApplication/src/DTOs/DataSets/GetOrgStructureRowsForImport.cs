/*
 * Carries an org-structure import request with file table specifications; the list starts empty,
 * and the request must be set at initialization.
 */
using WelveLia.Application.Specifications.OHS.FileOhsTables;
using System.Collections.Generic;

namespace WelveLia.Application.DTOs.DataSets
{
    public class GetOrgStructureRowsForImport
    {
        public required GetOrgStructForImportRequest GetRowsForImportRequest { get; set; }
        
        public List<FileTableSpecification> FileDataSetsTablesData { get; set; } = new List<FileTableSpecification>();
    }
}
