/*
 * Common base for view models, which inherits property-change notification from ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SelnoTor.Client.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
