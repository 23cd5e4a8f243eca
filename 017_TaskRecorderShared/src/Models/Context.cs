/*
 * Keeps named context variables in an observable list, so each add or remove raises
 * collection-change events. Lookup by name is a linear scan that returns the first exact,
 * case-sensitive match or null. The add, set and remove helpers all go through that lookup.
 */
using System.Collections.ObjectModel;
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Shared.Models;

public class Context : ObservableCollection<ContextVariable>
{
    public Context()
    {
    }

    /// <summary>
    /// Without deepCopy, both contexts share the same variable objects, so a Value change in one
    /// shows in the other. With deepCopy, each variable is shallow-cloned, so Value objects are
    /// still shared.
    /// </summary>
    public Context(Context context, bool deepCopy = false)
    {
        Action<ContextVariable> addFunc = deepCopy ? AddClone : Add;
        foreach (var variable in context)
        {
            addFunc(variable);
        }
    }

    public ContextVariable this[string varName] => this.FirstOrDefault(x => x.Name == varName);

    public object this[string varName, string scopeName, DataElementType variableType, Type type = null,
        int level = 0, bool onlyForChild = false]
    {
        set
        {
            // Level and OnlyForChild are applied only when the variable is created, and an
            // existing variable keeps its own. Scope, type, value and kind are always overwritten,
            // and a null type becomes object.
            var variable = this[varName];
            if (variable == null)
            {
                variable = new ContextVariable
                {
                    Name = varName,
                    Level = level,
                    OnlyForChild = onlyForChild
                };
                Add(variable);
            }

            variable.ScopeName = scopeName;
            variable.Type = type ?? typeof(object);
            variable.Value = value;
            variable.VariableType = variableType;
        }
    }

    public static ReadOnlyObservableCollection<ContextVariable> Empty { get; } =
        new(new Context());

    public void Add(string name, string scopeName, DataElementType variableType, Type type,
        object value = null, int level = 0, bool onlyForChild = false)
    {
        // Only this overload rejects a duplicate name; the inherited Add and the copy constructor
        // do not check.
        if (this[name] != null)
            throw new Exception("Уже существует элемент с таким же именем!");

        var variable = new ContextVariable
        {
            Name = name,
            Type = type,
            Value = value,
            Level = level,
            OnlyForChild = onlyForChild,
            ScopeName = scopeName,
            VariableType = variableType,
        };
        Add(variable);
    }

    public void Remove(string varName)
    {
        // Removes only the first variable with this name, and does nothing when none exists.
        var variable = this[varName];
        if (variable != null)
        {
            Remove(variable);
        }
    }

    public void RemoveRange(List<string> varNames)
    {
        varNames.ForEach(n => Remove(n));
    }

    private void AddClone(ContextVariable variable)
    {
        Add(variable.Clone());
    }
}
