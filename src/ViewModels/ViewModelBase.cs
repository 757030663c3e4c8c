/*
 * Gives view models an abstract base that inherits property-change notification from
 * ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BuildingSketcher2.ViewModels;

public abstract class ViewModelBase : ObservableObject { }
