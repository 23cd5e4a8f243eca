/*
 * Per-node-type boolean rule matrices plus each node type's index, and whether rules exist.
 */
namespace WelveLia.ViewModels.Notation;

public record NotationRuleMatrixViewModel(
    Dictionary<string, bool[][]> ConnectionsRuleMatrix,
    Dictionary<string, int> NodeTypesIndex,
    bool IsNotationRulesExist);
