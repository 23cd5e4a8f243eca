/*
 * Bulk import request made of a file name and a list that pairs each directory id with a sheet
 * name.
 */
using System.Collections.Generic;

namespace WelveLia.ViewModels.Directory;

public class ImportingAllDataViewModel
{
    public string FileName { get; set; }
    public List<DirectoryAndSheetRatio> DataRatio { get; set; }
}

public class DirectoryAndSheetRatio
{
    public string DirectoryId { get; set; }
    public string SheetName { get; set; }
}
