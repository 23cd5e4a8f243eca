/*
 * Business exception with no message or data; only its type carries meaning.
 */
namespace WelveLia.Application.Exceptions.Concrete;

public class BackgroundJobIsAlreadyProcessingException : BusinessException
{
    public BackgroundJobIsAlreadyProcessingException()
    {
    }
}
