/*
 * Tracks the view model on screen, getting a fresh one from a type-keyed factory on each forward
 * navigation and stacking earlier ones so GoBack can restore them. Setting the current view also
 * notifies bindings of three flags derived from its type. A parameter reaches the new view model
 * only if it implements the matching receiver interface.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Splat;
using TaskRecorder.ViewModels.Base;
using TaskRecorder.ViewModels.ControlsViewModel;

namespace TaskRecorder.Services;

public class NavigationService : ObservableObject, INavigationService
    {
        /// <summary>
        /// Resolved once from the Splat locator when the service is built; given a view model type,
        /// it returns the view model to show.
        /// </summary>
        private readonly Func<Type, ObservableObject> _viewModelFactory =
            Locator.Current.GetService<Func<Type, ObservableObject>>();

        private readonly Stack<ObservableObject> _history = new();
        
        private ObservableObject? _currentView;
        public ObservableObject? CurrentView
        {
            get => _currentView;
            private set
            {
                _currentView = value;
                OnPropertyChanged();
                // The derived flags have no backing fields, so bindings learn that they changed
                // only through these extra notifications.
                OnPropertyChanged(nameof(IsToolBarVisible));
                OnPropertyChanged(nameof(IsSettingsOpen));
                OnPropertyChanged(nameof(ShowTopmost));
            }
        }

        public bool IsToolBarVisible => CurrentView is not RecordingViewModel;
        public bool IsSettingsOpen => CurrentView is SettingsViewModel;
        public bool ShowTopmost => CurrentView is RecordingViewModel;
        
        public void NavigateTo<TViewModel>() where TViewModel : ObservableObject
        {
            // The parameter is a null object, so the receiver check below never delivers anything.
            InternalNavigateTo<TViewModel, object>(null);
        }

        public void NavigateTo<TViewModel, T>(T parameter)
            where TViewModel : ObservableObject, IParameterReceiver<T>
        {
            InternalNavigateTo<TViewModel, T>(parameter);
        }

        private void InternalNavigateTo<TViewModel, TParameter>(TParameter? parameter)
            where TViewModel : ObservableObject
        {
            // The outgoing view is saved before the new one is created; on the first navigation
            // there is none to save.
            if (_currentView is not null)
            {
                _history.Push(_currentView);
            }
            
            var vm = _viewModelFactory(typeof(TViewModel));
            if (vm is IParameterReceiver<TParameter> receiver && parameter is not null)
            {
                receiver.ReceiveParameter(parameter);
            }
            CurrentView = vm;
        }

        public void GoBack()
        {
            // With an empty history the current view stays as it is; the popped view is not saved
            // anywhere, so going back cannot be undone.
            if (!_history.TryPop(out var previousView))
            {
                return;
            }
            
            CurrentView = previousView;
        }
    }
