using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskMining.Entities;

namespace WelveLia.Services.TaskMining.Markup;

/// <summary>
/// Each returned algorithm is bound to the GrayLog it was created for. Request a new one for
/// another log.
/// </summary>
public interface ILogMarkupAlgorithmFactory
{
    /// <summary>
    /// Создает алгоритм для заданного проекта
    /// </summary>
    /// <param name="project">Проект для которого создается алгоритм</param>
    /// <param name="log">Лог для которого создается алгоритм</param>
    /// <returns>Подходящая реализация алгоритма разметки</returns>
    Task<ILogMarkupAlgorithm> GetAlgorithm(TaskRecorderProject project, GrayLog log);
}
