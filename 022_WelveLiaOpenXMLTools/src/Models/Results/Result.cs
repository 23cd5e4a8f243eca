/*
 * Result reports success or a list of error messages, and DataResult<T> adds a payload. Both are
 * built only through their static Success and Failed factories, and IsSuccess is derived rather
 * than stored: it is true whenever Errors is null or empty.
 */
namespace WelveLia.OpenXMLTools.Models.Results
{
    public class DataResult<T>
    {
        public T? Data { get; }
        public IEnumerable<string>? Errors { get; }
        public bool IsSuccess
        {
            get
            {
                // Errors keeps the enumerable it was given, so Count() enumerates it on each call.
                if (Errors != null && Errors.Count() > 0)
                    return false;

                return true;
            }
        }

        private DataResult(T data, IEnumerable<string>? errors = null)
        {
            Data = data;
            Errors = errors;
        }

        public static DataResult<T> Success(T? data = default) => new DataResult<T>(data);
        public static DataResult<T> Failed(IEnumerable<string> errors) => new DataResult<T>(default(T), errors);
        public static DataResult<T> Failed(string error) => new DataResult<T>(default(T), new string[] { error });
    }

    public class Result
    {
        public string[]? Errors { get; }
        public bool IsSuccess
        {
            get
            {
                if (this.Errors != null && this.Errors.Length != 0)
                    return false;

                return true;
            }
        }
        private Result()
        {
            this.Errors = null;
        }

        private Result(IEnumerable<string> errors)
        {
            // Messages are copied into an array, so later changes to the source collection do not
            // affect this result.
            this.Errors = errors.ToArray<string>();
        }

        public static Result Success() => new Result();
        public static Result Failed(string message) => new Result(new string[1] { message });
        public static Result Failed(IEnumerable<string> messages) => new Result(messages);
    }
}
