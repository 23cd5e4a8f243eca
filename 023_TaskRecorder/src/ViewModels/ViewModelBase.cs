/*
 * Common base for the view models, adding nothing to ObservableObject's property-change support.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TaskRecorder.ViewModels;

public abstract class ViewModelBase : ObservableObject;
