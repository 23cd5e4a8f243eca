/*
 * Builds one table row from an object: each selector turns the object into one cell's text, and
 * the cells are appended as a new row, all run through ExceptionInterceptor.Use to produce the
 * Result.
 */
using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using WelveLia.OpenXMLTools.Helpers.Exceptions;
using WelveLia.OpenXMLTools.Models.Results;

namespace WelveLia.OpenXMLTools.Extensions;

public static class TableExtensions
{
    /// <summary>
    /// Добавляем в таблицу строку
    /// </summary>
    public static Result AddRowToTable<T>(this Table? table, T rowObject, params Func<T, string>[] cellValues)
    {
        return ExceptionInterceptor.Use(() =>
        {
            if (table is null)
            {
                throw new Exception("DocumentFormat.OpenXml.Wordprocessing.Table is null");
            }
            if (cellValues.Length == 0)
            {
                // With no selectors nothing is appended, so an empty row is never added.
                return;
            }

            var cols = new List<TableCell>();
            foreach (var cellValue in cellValues)
            {
                // Selectors run in argument order, so two selectors give two cells in that order.
                var value = cellValue.Invoke(rowObject);
                // Each cell gets an empty TableCellWidth and one paragraph holding the value as
                // plain text.
                var cell = new TableCell(
                    new TableCellProperties(
                        new TableCellWidth()
                    ),
                    new Paragraph(
                        new Run(new Text(value))
                    )
                );
                cols.Add(cell);
            }

            var newRow = new TableRow(cols);
            // The row goes after the table's existing children.
            table.AppendChild(newRow);
        });
    }
}
