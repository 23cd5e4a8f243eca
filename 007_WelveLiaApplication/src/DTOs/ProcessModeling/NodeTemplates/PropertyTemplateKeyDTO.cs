/*
 * Pairs a notation element id with a level id that may be null.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.NodeTemplates;
public record PropertyTemplateKeyDTO(
    int NotationElementId,
    int? LevelId
);
