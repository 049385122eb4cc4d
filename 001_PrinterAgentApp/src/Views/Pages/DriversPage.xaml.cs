using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using PrinterAgent.App.ViewModels;

namespace PrinterAgent.App.Views.Pages
{
    /// <summary>
    /// Driver Management page wired to the DriversViewModel. Lists installed
    /// printer drivers and lets the user reload the list and check for driver updates.
    /// </summary>
    public sealed partial class DriversPage : Page
    {
        /// <summary>
        /// Set only in the constructor and never change-notified; stays null if resolution fails.
        /// </summary>
        public DriversViewModel ViewModel { get; }

        public DriversPage()
        {
            InitializeComponent();
            try
            {
                // x:Bind bindings initialize on page load, so assigning after InitializeComponent
                // still reaches them.
                ViewModel = App.Services.GetRequiredService<DriversViewModel>();
                DataContext = ViewModel;
            }
            catch
            {
                // App.Services not configured; page is left without a view model
            }
        }
    }
}
