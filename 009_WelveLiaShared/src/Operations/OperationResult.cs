using System;

namespace WelveLia.Shared.Operations
{
    /// <summary>
    /// Result of an operation: its status and, for a failed one, the exception. The factories give
    /// Success, Exception (Error), NotFound and Aborted (Abort).
    /// </summary>
    public class OperationResult : IOperationResult
    {
        public OperationResult(StatusOperation status = StatusOperation.Success, Exception exception = null)
        {
            Status = status;
            Exception = exception;
        }

        public StatusOperation Status { get; }

        public Exception Exception { get; }

        public static OperationResult Success() => new();

        public static OperationResult Error(Exception exception) => new(StatusOperation.Exception, exception);

        public static OperationResult NotFound() => new(StatusOperation.NotFound);

        public static OperationResult Abort() => new(StatusOperation.Aborted);

        public static OperationResult<T> Success<T>(T result) => new(result);

        public static OperationResult<T> Error<T>(Exception exception) => new(default, StatusOperation.Exception, exception);

        public static OperationResult<T> NotFound<T>(T result = default) => new(result, StatusOperation.NotFound);

        public static OperationResult<T> Abort<T>(T result = default) => new(result, StatusOperation.Aborted);
    }

    /// <summary>Result of an operation that returns a value.</summary>
    public class OperationResult<T> : OperationResult, IOperationResult<T>
    {
        public OperationResult(T result, StatusOperation status = StatusOperation.Success, Exception exception = null)
            : base(status, exception) => Result = result;

        public T Result { get; }

        public static implicit operator OperationResult<T>(T result) => new(result);
    }
}
