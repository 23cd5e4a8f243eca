using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Shared.Queues
{
    /// <summary>
    /// Очередь уведомлений
    /// </summary>
    /// <typeparam name="T">Тип уведомления</typeparam>
    public interface INotificationQueue<T>
    {
        /// <summary>
        /// Добавляет элемент в конец очереди
        /// </summary>
        /// <param name="notification">Добавляемый элемент</param>
        void Enqueue(T notification);

        /// <summary>
        /// Удаляет элемент из начала очереди
        /// </summary>
        /// <param name="cancellationToken">Токен отмены операции</param>
        /// <returns>Элемент из начала очереди</returns>
        Task<T> DequeueAsync(CancellationToken cancellationToken);
    }
}
