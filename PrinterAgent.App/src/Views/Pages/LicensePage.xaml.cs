using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using PrinterAgent.App.ViewModels;

namespace PrinterAgent.App.Views.Pages
{
    /// <summary>
    /// License Status page wired to the LicenseViewModel.
    /// </summary>
    public sealed partial class LicensePage : Page
    {
        /// <summary>
        /// Stays null for the page's lifetime if resolution fails.
        /// </summary>
        public LicenseViewModel ViewModel { get; }

        public LicensePage()
        {
            InitializeComponent();
            try
            {
                // GetRequiredService throws when LicenseViewModel isn't registered; the catch
                // below absorbs that.
                ViewModel = App.Services.GetRequiredService<LicenseViewModel>();
                DataContext = ViewModel;
            }
            catch
            {
                // App.Services not configured; page is left without a view model
            }
        }
    }
}
