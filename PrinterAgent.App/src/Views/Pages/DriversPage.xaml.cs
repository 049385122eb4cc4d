using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using PrinterAgent.App.ViewModels;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Services;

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

        /// <summary>
        /// Downloads the newer package that the update check found and starts it with the shell.
        /// The driver comes from the item template's DataContext.
        /// </summary>
        private async void UpdateDriver_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null || sender is not Button { DataContext: DriverInfo driver } || string.IsNullOrEmpty(driver.DownloadUrl))
            {
                return;
            }

            ViewModel.StatusMessage = $"Downloading update for {driver.Name}...";
            try
            {
                var path = await App.Services.GetRequiredService<IDriverService>().DownloadDriverAsync(driver.DownloadUrl);
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                ViewModel.StatusMessage = $"Started the update for {driver.Name}.";
            }
            catch
            {
                ViewModel.StatusMessage = "Error downloading update.";
            }
        }
    }
}
