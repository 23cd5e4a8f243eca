/*
 * Runs a delegate and turns its outcome into a result: normal completion gives success, with the
 * function's return value as Data, and any exception gives a failure that keeps only the
 * exception's message.
 */
using WelveLia.OpenXMLTools.Models.Results;

namespace WelveLia.OpenXMLTools.Helpers.Exceptions
{
    public class ExceptionInterceptor
    {
        public static Result Use(Action action)
        {
            try
            {
                action.Invoke();
                return Result.Success();
            }
            catch (Exception ex)
            {
                return Result.Failed(ex.Message);
            }
        }

        public static DataResult<T> Use<T>(Func<T> function)
        {
            try
            {
                var data = function.Invoke();
                return DataResult<T>.Success(data);
            }
            catch (Exception ex)
            {
                return DataResult<T>.Failed(ex.Message);
            }
        }
    }
}
