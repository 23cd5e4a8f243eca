/*
 * Lets a view model take a typed value passed in during navigation.
 */
namespace TaskRecorder.ViewModels.Base;

public interface IParameterReceiver<TParameter>
{
    void ReceiveParameter(TParameter parameter);
}
