using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using PrinterAgent.App.ViewModels;

namespace PrinterAgent.App.Views.Pages
{
    /// <summary>
    /// About page. AboutViewModel holds no state, so the page shows static text only.
    /// </summary>
    public sealed partial class AboutPage : Page
    {
        /// <summary>
        /// Stays null for the page's lifetime if resolution fails.
        /// </summary>
        public AboutViewModel ViewModel { get; }

        public AboutPage()
        {
            InitializeComponent();
            try
            {
                ViewModel = App.Services.GetRequiredService<AboutViewModel>();
                DataContext = ViewModel;
            }
            catch
            {
                // App.Services not configured; page is left without a view model
            }
        }
    }
}
