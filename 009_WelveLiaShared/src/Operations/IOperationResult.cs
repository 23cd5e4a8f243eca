using System;

namespace WelveLia.Shared.Operations
{
    /// <summary>
    /// Exception carries the error object that goes with a failed Status.
    /// </summary>
    public interface IOperationResult
    {
        /// <summary>
        /// Статус операции
        /// </summary>
        public StatusOperation Status { get; }

        /// <summary>
        /// Свойство содержит исключение
        /// </summary>
        public Exception Exception { get; }
    }

    /// <summary>
    /// The covariant out T lets an IOperationResult&lt;Derived&gt; be used as an
    /// IOperationResult&lt;Base&gt;.
    /// </summary>
    public interface IOperationResult<out T> : IOperationResult
    {
        /// <summary>
        /// Result - возвращаемый результат
        /// </summary>
        public T Result { get; }
    }

    /// <summary>
    /// Success is 0, so an unset status reads as Success.
    /// </summary>
    public enum StatusOperation
    {
        Success,
        Exception,
        NotFound,
        AccessDenied,
        Aborted,
        // The import found no enabled user connector.
        UserConnectorDisable,
        Warning,
        // The operation changed nothing.
        NotModify
    }
}
