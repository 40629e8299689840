/*
 * Abstract base giving every view model ObservableObject's property-change notification support.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxveVio.ViewModels
{
    public abstract class ViewModelBase : ObservableObject
    {
    }
}
