/*
 * Contract that data-set commands implement so an invoker can queue them.
 */
namespace WelveLia.Application.Commands.DataSets.Interfaces;

public interface ICommand
{
    Guid Id { get; }
    IEnumerable<Guid> Dependencies { get; }
    Task ExecuteAsync(CancellationToken cToken);
}
