using WelveLia.Domain.ProcessModeling.ValueObjects;

namespace WelveLia.Application.Interfaces.ProcessModeling.Branch;

/// <summary>
/// Фабрика для генерации BranchInfo объектов в различных сценариях ветвления.
/// </summary>
public interface IBranchInfoFactory
{
    /// <summary>
    /// Создает BranchInfo для черновика, созданного для публикации.
    /// </summary>
    /// <param name="branchId">Идентификатор ветки.</param>
    /// <param name="forAggregateId">Идентификатор родительской карты.</param>
    /// <returns>BranchInfo с корректными абсолютными путями и уровнем родителя.</returns>
    BranchInfo CreateNewDraftBranchInfo(Guid branchId, Guid forAggregateId);

    /// <summary>
    /// Создает BranchInfo для ветки, созданной через Fork или Clone операцию.
    /// </summary>
    /// <param name="newBranchId">Идентификатор новой ветки.</param>
    /// <param name="aggregateId">Идентификатор родительской карты.</param>
    /// <param name="parentBranchId">Идентификатор родительской ветки.</param>
    /// <param name="parentPath">Абсолютный путь родительской ветки.</param>
    /// <param name="forkedAtVersion">Версия, в которой ветка была отцеплена.</param>
    /// <param name="variant">Номер варианта дочерней ветки.</param>
    /// <returns>BranchInfo с корректными путями и уровнем ветки.</returns>
    BranchInfo CreateForkBranchInfo(
        Guid newBranchId,
        Guid aggregateId,
        Guid? parentBranchId,
        Microsoft.EntityFrameworkCore.LTree parentPath,
        long forkedAtVersion,
        long variant);

    /// <summary>
    /// Создает BranchInfo для ветки, созданной из публикации (Publish).
    /// </summary>
    /// <param name="newBranchId">Идентификатор новой ветки.</param>
    /// <param name="aggregateId">Идентификатор родительской карты.</param>
    /// <param name="parentBranchPathParts">Части пути родительской ветки.</param>
    /// <param name="parentBranchId">Идентификатор родительской ветки.</param>
    /// <param name="forkedAtVersion">Версия, в которой ветка была отцеплена.</param>
    /// <returns>BranchInfo с корректными путями и уровнем ветки.</returns>
    BranchInfo CreatePublishBranchInfo(
        Guid newBranchId,
        Guid aggregateId,
        List<string> parentBranchPathParts,
        Guid? parentBranchId = null,
        long forkedAtVersion = 0);
}
