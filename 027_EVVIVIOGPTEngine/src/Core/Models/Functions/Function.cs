/*
 * Describes a function offered to the model: its name, description and arguments are serialized,
 * while the local delegate is not.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EVVIVIO.GPT.Engine.Core.Models.Functions;

public class Function
{
    public string Name { get; set; }
    public string Description { get; set; }
    public List<FunctionArgument> Arguments { get; set; }


    /// <summary>
    /// Kept out of JSON so the delegate stays local; it maps argument names to values and returns a
    /// string.
    /// </summary>
    [JsonIgnore] 
    public Func<Dictionary<string, string>, string> FunctionExecute { get; set; }

    /// <summary>
    /// Two functions are equal when their names match ignoring case, e.g. "GetData" and "getdata".
    /// </summary>
    public override bool Equals(object? obj)
    {
        var item = obj as Function;

        if (item == null)
        {
            return false;
        }

        return item.Name.Equals(this.Name, StringComparison.OrdinalIgnoreCase);
    }
}
