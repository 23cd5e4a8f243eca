namespace WelveLia.Application.Commands.DataSets.Interfaces;

/// <summary>
/// Collects commands through AddCommand and runs them all in ExecuteAllAsync; commands refer to
/// each other only by Id.
/// </summary>
public interface ICommandInvoker
{
    /// <summary>
    /// Добавляет команду в список для последующего выполнения.
    /// </summary>
    /// <param name="command">Команда, подлежащая выполнению.</param>
    /// <exception cref="ArgumentNullException">Выбрасывается, если <paramref name="command"/> равна <see langword="null" />.</exception>
    void AddCommand(ICommand command);

    /// <summary>
    /// Асинхронно выполняет все команды, добавленные в список.
    /// </summary>
    /// <returns>Задача, представляющая асинхронную операцию.</returns>
    Task ExecuteAllAsync(CancellationToken cToken);
}
