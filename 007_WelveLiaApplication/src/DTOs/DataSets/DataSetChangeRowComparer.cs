/*
 * Decides whether two change rows are the same row. If either row has primary-key values, only
 * those keys decide; otherwise every column value must match by name. GetHashCode makes the same
 * key choice and sorts by column name, so rows that compare equal get the same hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Application.DTOs.DataSets;

public class DataSetChangeRowComparer : IEqualityComparer<DataSetChangeRow>
{
    public bool Equals(DataSetChangeRow? x, DataSetChangeRow? y)
    {
        if (x == null && y == null)
        {
            return true;
        }

        if (x == null || y == null)
        {
            return false;
        }

        var xPrimaryKeys = x.Values.Where(v => v.IsPrimaryKey).ToList();
        var yPrimaryKeys = y.Values.Where(v => v.IsPrimaryKey).ToList();

        // Если есть primary key, сравниваем по ним
        if (xPrimaryKeys.Count > 0 || yPrimaryKeys.Count > 0)
        {
            // Equal counts plus the one-way lookup below make the two key sets match exactly; keys
            // {Id} against {Id, Code} fail here.
            if (xPrimaryKeys.Count != yPrimaryKeys.Count)
            {
                return false;
            }

            // Duplicate column names among these values make ToDictionary throw.
            var xMap = xPrimaryKeys.ToDictionary(v => v.ColumnName, v => v.Value);
            var yMap = yPrimaryKeys.ToDictionary(v => v.ColumnName, v => v.Value);

            foreach (var kvp in xMap)
            {
                // Values compare as ordinal strings, so "1" and "01" differ.
                if (!yMap.TryGetValue(kvp.Key, out var yValue) || yValue != kvp.Value)
                {
                    return false;
                }
            }

            return true;
        }

        // Если primary key нет, сравниваем все поля
        if (x.Values.Count != y.Values.Count)
        {
            return false;
        }

        var xValues = x.Values.ToDictionary(v => v.ColumnName, v => v.Value);
        var yValues = y.Values.ToDictionary(v => v.ColumnName, v => v.Value);

        foreach (var kvp in xValues)
        {
            if (!yValues.TryGetValue(kvp.Key, out var yValue) || yValue != kvp.Value)
            {
                return false;
            }
        }

        return true;
    }

    public int GetHashCode(DataSetChangeRow obj)
    {
        // A null row or a null Values list hashes as 0.
        if (obj?.Values == null)
        {
            return 0;
        }

        var primaryKeys = obj.Values.Where(v => v.IsPrimaryKey).ToList();
        // Sorting by column name keeps the hash independent of value order, like the dictionary
        // compare in Equals; [B:2, A:1] hashes "A:1" then "B:2".
        var keys = (primaryKeys.Count > 0 ? primaryKeys : obj.Values)
            .OrderBy(v => v.ColumnName)
            .Select(v => $"{v.ColumnName}:{v.Value}")
            .ToArray();

        var hash = new HashCode();
        foreach (var key in keys)
        {
            hash.Add(key);
        }

        return hash.ToHashCode();
    }
}
