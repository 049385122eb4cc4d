using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using PrinterAgent.App.ViewModels;

namespace PrinterAgent.App.Views.Pages
{
    /// <summary>
    /// Diagnostics page wired to the DiagnosticsViewModel. Runs the full diagnostic, which queues
    /// this machine's inventory, and shows its progress and log.
    /// </summary>
    public sealed partial class DiagnosticsPage : Page
    {
        /// <summary>
        /// Stays null for the page's lifetime if resolution fails.
        /// </summary>
        public DiagnosticsViewModel ViewModel { get; }

        public DiagnosticsPage()
        {
            InitializeComponent();
            try
            {
                ViewModel = App.Services.GetRequiredService<DiagnosticsViewModel>();
                DataContext = ViewModel;
            }
            catch
            {
                // App.Services not configured; page is left without a view model
            }
        }
    }
}
