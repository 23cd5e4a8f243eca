/*
 * Declares navigation that swaps the current view model, supports going back and exposes window
 * display flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TaskRecorder.ViewModels.Base;

namespace TaskRecorder.Services;

public interface INavigationService
{
    ObservableObject CurrentView { get; }
    bool IsToolBarVisible { get; }
    bool IsSettingsOpen { get; }
    bool ShowTopmost { get; }

    void NavigateTo<TViewModel>() where TViewModel : ObservableObject;
    /// <summary>
    /// The target view model must accept a parameter of type T.
    /// </summary>
    void NavigateTo<TViewModel, T>(T parameter) where TViewModel : ObservableObject, IParameterReceiver<T>;
    void GoBack();
}
