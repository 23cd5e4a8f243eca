using WelveLia.Infrastructure.Persistence.Builders.Impls.Postgres;
namespace WelveLia.Infrastructure.Persistence.Builders;
using System.Security.Cryptography;
using System.Text;

public static class SqlBuilderHelper
{
    /// <summary>
    /// Генерирует имя ограничения (FK или PK) с использованием хеширования для уникальности.
    /// </summary>
    public static string GenerateConstraintName(string prefix, string relationTable, string? parentTable = null, string? childTable = null)
    {
        // Формируем базовую строку для хеширования
        string rawName;
        // Only "FK" and "PK" are accepted. Any other prefix throws.
        if (prefix == "FK")
        {
            string sanitizedRelation = TruncateAndSanitize(relationTable, 15);
            string sanitizedParent = parentTable != null ? TruncateAndSanitize(parentTable, 15) : "";
            string sanitizedChild = childTable != null ? TruncateAndSanitize(childTable, 15) : "";
            // The raw name includes the child table, so the hash separates constraints that differ
            // only by child.
            rawName = $"{prefix}_{sanitizedRelation}_{sanitizedParent}_{sanitizedChild}";
        }
        else if (prefix == "PK")
        {
            string sanitizedRelation = TruncateAndSanitize(relationTable, 20);
            rawName = $"{prefix}_{sanitizedRelation}";
        }
        else
        {
            throw new ArgumentException("Unsupported prefix. Use 'FK' for Foreign Keys or 'PK' for Primary Keys.");
        }

        // Генерируем уникальный хеш на основе полной строки
        var uniqueSuffix = GenerateHash(rawName, 6);

        // Формируем финальное имя, гарантируя уникальность
        string constraintName = string.Empty;
        if (prefix == "FK")
        {
            // The child table appears only through the hash. Maximum length is 3+15+1+15+1+6 = 41
            // characters.
            constraintName = $"{prefix}_{TruncateAndSanitize(relationTable, 15)}_{TruncateAndSanitize(parentTable ?? "", 15)}_{uniqueSuffix}";
        }
        else if (prefix == "PK")
        {
            // Maximum length is 3+20+1+6 = 30 characters.
            constraintName = $"{prefix}_{TruncateAndSanitize(relationTable, 20)}_{uniqueSuffix}";
        }

        // Убедимся, что общее имя не превышает 63 символа
        if (constraintName.Length > 63)
        {
            constraintName = constraintName.Substring(0, 63);
        }

        return constraintName;
    }

    /// <summary>
    /// Обрезает строку до заданной длины и удаляет специальные символы.
    /// </summary>
    private static string TruncateAndSanitize(string input, int maxLength)
    {
        // Очищаем строку, оставляя только буквенно-цифровые символы и подчеркивания
        string sanitized = new string(input.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        // Example: "order-items!" becomes "orderitems", then is cut to maxLength.
        return sanitized.Length > maxLength ? sanitized.Substring(0, maxLength) : sanitized;
    }

    /// <summary>
    /// Генерирует уникальный хеш для строки с использованием алгоритма MD5.
    /// </summary>
    /// <param name="input">Входная строка для хеширования.</param>
    /// <param name="length">Длина части хеша, которая будет возвращена.</param>
    /// <returns>Строка, представляющая часть хеша.</returns>
    private static string GenerateHash(string input, int length)
    {
        // Используем MD5 для получения хеша
        using (MD5 md5 = MD5.Create())
        {
            byte[] bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            // Hyphens are removed from "AA-BB-..." to get a plain lowercase hex string.
            var hash = BitConverter.ToString(bytes).Replace("-", "").ToLower();
            return hash.Substring(0, length);  // Возвращаем первые 'length' символов хеша
        }
    }

    /// <summary>
    /// Проверяет наличие цикла в графе с помощью DFS.
    /// </summary>
    /// <param name="graph">Граф в виде словаря, где ключ — ID таблицы, а значение — список ID связанных таблиц.</param>
    /// <returns>True, если цикл найден, иначе False.</returns>
    public static bool HasCycle(Dictionary<Guid, List<Guid>> graph)
    {
        // visited is shared across all roots, so each node is expanded only once.
        var visited = new HashSet<Guid>();
        // recursionStack holds the nodes on the current DFS path. Meeting one of them again means
        // a back edge.
        var recursionStack = new HashSet<Guid>();

        // Neighbors that are not keys are treated as nodes with no outgoing edges.
        foreach (var node in graph.Keys)
        {
            if (IsCyclicUtil(node, graph, visited, recursionStack))
            {
                return true; // Цикл найден
            }
        }
        return false; // Цикл не найден
    }

    private static bool IsCyclicUtil(Guid node, Dictionary<Guid, List<Guid>> graph, HashSet<Guid> visited, HashSet<Guid> recursionStack)
    {
        if (!visited.Contains(node))
        {
            visited.Add(node);
            recursionStack.Add(node);

            if (graph.TryGetValue(node, out var neighbors))
            {
                foreach (var neighbor in neighbors)
                {
                    // Игнорируем самоссылку (цикл на одном узле)
                    if (neighbor == node)
                    {
                        // A node linking to itself is not counted as a cycle.
                        continue;
                    }

                    if (!visited.Contains(neighbor) && IsCyclicUtil(neighbor, graph, visited, recursionStack))
                    {
                        return true;
                    }
                    else if (recursionStack.Contains(neighbor))
                    {
                        // Early returns leave nodes in recursionStack. This does no harm because
                        // HasCycle stops at the first true.
                        return true; // Цикл найден
                    }
                }
            }
        }
        // Popped when the subtree is done, so later paths through this node are not reported as
        // cycles.
        recursionStack.Remove(node);
        return false; // Цикл не найден
    }
}
