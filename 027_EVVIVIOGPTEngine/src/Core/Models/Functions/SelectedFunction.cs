/*
 * The model's choice: the function name and its arguments.
 */
using System.Collections.Generic;

namespace EVVIVIO.GPT.Engine.Core.Models.Functions;

public class SelectedFunction
{
    public string Function { get; init; }
    public Dictionary<string, string> Arguments { get; init; }
}
