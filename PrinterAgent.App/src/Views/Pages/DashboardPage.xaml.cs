using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using PrinterAgent.App.ViewModels;

namespace PrinterAgent.App.Views.Pages
{
    /// <summary>
    /// Dashboard page wired to the DashboardViewModel. Shows the printer, driver and update counts and
    /// the licence state, and refreshes them on demand.
    /// </summary>
    public sealed partial class DashboardPage : Page
    {
        /// <summary>
        /// Stays null for the page's lifetime if resolution fails.
        /// </summary>
        public DashboardViewModel ViewModel { get; }

        public DashboardPage()
        {
            InitializeComponent();
            try
            {
                ViewModel = App.Services.GetRequiredService<DashboardViewModel>();
                DataContext = ViewModel;
            }
            catch
            {
                // App.Services not configured; page is left without a view model
            }
        }
    }
}
