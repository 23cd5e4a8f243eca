using System.Collections;
using WelveLia.Services.NotationConnectionsValidator.Models;

namespace WelveLia.Services.NotationConnectionsValidator.NotationsRule.Models;

/// <summary>
/// One NodeTypesIndex position picks both the From row and the To bit:
/// ConnectionsRuleMatrix[kind][index[from]][index[to]].
/// </summary>
public class NotationRuleField
{
    /// <summary>
    /// Индекс узла.
    /// </summary>
    public required Dictionary<string, int> NodeTypesIndex { get; set; }
    
    /// <summary>
    /// Словарь типов связи, содержащий битовые строки допустимых соединений.
    /// </summary>
    /// <remarks>
    /// Битовая строка отображает допустимых потомков текущего элемента типа связи.
    /// </remarks>
    public required Dictionary<string, BitArray[]> ConnectionsRuleMatrix { get; set; }
}
