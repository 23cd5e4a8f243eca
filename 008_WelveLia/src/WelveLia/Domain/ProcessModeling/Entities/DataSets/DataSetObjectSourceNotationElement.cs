using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Domain.ProcessModeling.Entities.DataSets;

/// <summary>
/// Представляет нотацию / элемента нотации исходного набора данных таблица объекта схемы.
/// </summary>
public class DataSetObjectSourceNotationElement
{
    public Guid Id { get; set; }

    public Guid DataSetObjectSourceId { get; set; }
    public DataSetObjectSource DataSetObjectSource { get; set; } = null!;

    /// <summary>
    /// Both keys are non-nullable, so every row must name a notation and an element.
    /// </summary>
    public int NotationId { get; set; }
    public Notation Notation { get; set; } = null!;

    public int NotationElementId { get; set; }
    public NotationElement NotationElement { get; set; } = null!;
}
