using WelveLia.Services.BusinessProcessRegistry.Queries;

namespace WelveLia.Services.BusinessProcessRegistry;

/// <summary>
/// Мета-строка карты: уровень и нотация, общие для всех её элементов.
/// </summary>
public sealed record RegistryMapMeta(int Level, string Notation)
{
    /// <summary>Область реестра для класса элемента на уровне и в нотации карты.</summary>
    public RegistryElementScope ScopeOf(string elementType) => new(Level, Notation, elementType);
}
