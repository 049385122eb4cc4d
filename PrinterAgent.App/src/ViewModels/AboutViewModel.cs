/*
 * Bindable view model with no state, commands or constructor logic.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrinterAgent.App.ViewModels;

public class AboutViewModel : ObservableObject
{
    public AboutViewModel()
    {
    }
}
