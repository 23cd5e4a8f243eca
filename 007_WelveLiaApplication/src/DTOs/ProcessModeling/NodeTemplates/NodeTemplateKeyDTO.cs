/*
 * Pairs a notation element id with a level; records compare both values for equality.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.NodeTemplates;
public record NodeTemplateKeyDTO(
    int NotationElementId,
    int Level
);
