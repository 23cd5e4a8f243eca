/*
 * Collects commands and runs them inside one unit-of-work transaction, in an order that respects
 * their declared dependencies. AddCommand appends to a pending list. ExecuteAllAsync orders that
 * list with a depth-first topological sort, so each command runs after every added command whose
 * Id it lists in Dependencies. It then begins the transaction, runs the commands one by one, and
 * commits, or rolls back and rethrows. Once the transaction has begun, the pending list is cleared
 * whatever the outcome, so commands must be added again for a later run.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.Interfaces;

namespace WelveLia.Commands;

public class CommandInvoker : ICommandInvoker
{
    private readonly ILogger<CommandInvoker> _logger;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Pending commands, in the order they were added; this is the input to the dependency graph.
    /// </summary>
    private readonly List<ICommand> _commands = new();

    public CommandInvoker(ILogger<CommandInvoker> logger, IUnitOfWork unitOfWork)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
    }

    /// <summary>
    /// Добавляет команду в список команд инвокера.
    /// </summary>
    public void AddCommand(ICommand command)
    {
        if (command == null)
        {
            throw new ArgumentNullException(nameof(command));
        }

        this._commands.Add(command);
        _logger.LogInformation("Команда {CommandType} добавлена в инвокер.", command.GetType().Name);
    }

    /// <summary>
    /// Выполняет все команды в правильном порядке в рамках одной транзакции.
    /// </summary>
    public async Task ExecuteAllAsync(CancellationToken cToken)
    {
        _logger.LogInformation("Начало выполнения всех команд в рамках одной транзакции.");

        // Sorting runs before the transaction and the try block, so a cycle exception leaves no
        // transaction to roll back and does not clear _commands.
        var sortedCommands = SortCommandsByDependencies();

        // Начинаем транзакцию
        await _unitOfWork.BeginTransactionAsync(cToken);

        try
        {
            // Commands run strictly one after another; the first failure skips the rest and leads
            // to rollback.
            foreach (var command in sortedCommands)
            {
                _logger.LogInformation("Выполнение команды: {CommandType}", command.GetType().Name);
                await command.ExecuteAsync(cToken);
                _logger.LogInformation("Команда {CommandType} выполнена успешно.", command.GetType().Name);
            }

            // Фиксируем транзакцию после успешного выполнения всех команд
            await _unitOfWork.CommitTransactionAsync(cToken);
            _logger.LogInformation("Все команды выполнены и транзакция зафиксирована.");
        }
        catch (Exception ex)
        {
            // Откатываем транзакцию при ошибке
            await _unitOfWork.RollbackTransactionAsync(cToken);
            _logger.LogError(ex, "Ошибка при выполнении команд. Транзакция откатана.");
            // Rethrowing after rollback keeps the original exception and stack trace for the
            // caller.
            throw;
        }
        finally
        {
            // Очищаем список команд после выполнения
            _commands.Clear();
            _logger.LogInformation("Очистка списка команд после выполнения.");
        }
    }


    private List<ICommand> SortCommandsByDependencies()
    {
        _logger.LogInformation("Сортировка команд по зависимостям.");

        // Строим граф зависимостей
        var graph = new Dictionary<ICommand, List<ICommand>>();
        foreach (var command in _commands)
        {
            // Edges point from a command to the added commands whose Id is in its Dependencies.
            // Ids matching no added command are dropped, and a command listing its own Id becomes
            // a cycle, e.g. A.Dependencies=[A.Id].
            graph[command] = _commands
                .Where(c => command.Dependencies.Contains(c.Id))
                .ToList();
        }

        // Выполняем топологическую сортировку
        var sortedCommands = TopologicalSort(graph);
        _logger.LogInformation("Сортировка команд завершена.");

        return sortedCommands;
    }

    private List<ICommand> TopologicalSort(Dictionary<ICommand, List<ICommand>> graph)
    {
        var sorted = new List<ICommand>();
        var visited = new HashSet<ICommand>();
        var visiting = new HashSet<ICommand>();

        foreach (var node in graph.Keys)
        {
            Visit(node, graph, visited, visiting, sorted);
        }

        return sorted;
    }

    /// <summary>
    /// Post-order depth-first visit: a node is appended only after all its dependencies, so if A
    /// needs B and B needs C, the order is [C, B, A].
    /// </summary>
    private void Visit(ICommand node, Dictionary<ICommand, List<ICommand>> graph, HashSet<ICommand> visited, 
        HashSet<ICommand> visiting, List<ICommand> sorted)
    {
        // Already placed nodes are skipped, so a dependency shared by several commands appears
        // once.
        if (visited.Contains(node))
        {
            return;
        }

        // visiting holds the nodes on the current recursion path; meeting one again means a loop
        // such as A→B→A.
        if (visiting.Contains(node))
        {
            throw new InvalidOperationException("Обнаружена циклическая зависимость между командами.");
        }

        visiting.Add(node);

        foreach (var dependency in graph[node])
        {
            Visit(dependency, graph, visited, visiting, sorted);
        }

        // The node leaves the path before it is marked done, so later visits through another
        // branch just return instead of reporting a cycle.
        visiting.Remove(node);
        visited.Add(node);
        sorted.Add(node);
    }
}
