/*
 * An observable view model with no state, properties or commands.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrinterAgent.App.ViewModels;

public partial class SupportViewModel : ObservableObject
{
	public SupportViewModel()
	{
	}
}
