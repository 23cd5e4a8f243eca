/*
 * Model with an integer id, a single Groups string and an array of dependant item names.
 */
namespace WelveLia.Models;

public interface IGroupedModel
{
    int Id { get; }

    string Groups { get; }

    string[] DependantItemNames { get; }
}
