/*
 * Pairs a Guid with a string value; declaring this constructor removes the implicit parameterless
 * one, so creating an instance needs both.
 */
using System;

namespace WelveLia.ViewModels;

public class TableColumnCellData
{
    public Guid Id { get; set; }

    public string Value { get; set; }

    public TableColumnCellData(Guid id, string value)
    {
        Id = id;
        Value = value;
    }
}
