/*
 * Strips a numeric suffix after the last dot from a master name: "Task.12" becomes "Task", while
 * "Task.abc" and "Task." are returned unchanged and null comes back as null.
 */
using System;

namespace WelveLia.VisioTools.Helpers
{
    public static class NumberingHelper
    {
        public static string RemoveNumbering(this string masterName)
        {
            if(masterName == null)
            {
                return masterName;
            }

            int lastDotIndex = masterName.LastIndexOf('.');

            if (lastDotIndex != -1 && lastDotIndex < masterName.Length - 1)
            {
                bool isNumeric = int.TryParse(masterName.Substring(lastDotIndex + 1), out _);
                if (!isNumeric)
                    return masterName;

                return masterName.Substring(0, lastDotIndex);
            }

            return masterName;
        }
    }
}
