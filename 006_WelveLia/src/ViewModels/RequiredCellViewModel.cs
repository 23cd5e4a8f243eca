/*
 * Holds a table Guid, a string cell value and an unsigned row index.
 */
using System;

namespace WelveLia.ViewModels;

public class RequiredCellViewModel
{
    public Guid TableId { get; set; }

    public string Value { get; set; }

    public uint RowIndex { get; set; }
}
