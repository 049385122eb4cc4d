/*
 * The page binds to a view model taken from the app's service container and, for a printer chosen
 * by button, asks in a dialog whether to open its print queue or the system printer settings. Each
 * action first tries a Windows URI through Launcher and, only if that launch reports failure,
 * starts a classic Windows tool with shell execute instead.
 */
using CommunityToolkit.WinUI.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PrinterAgent.App.ViewModels;
using PrinterAgent.Core.Models;
using System.Diagnostics;
using Window = Microsoft.UI.Xaml.Window;

namespace PrinterAgent.App.Views.Pages;

public sealed partial class PrintersPage : Microsoft.UI.Xaml.Controls.Page
{
    public PrintersViewModel ViewModel { get; }

    public PrintersPage()
    {
        InitializeComponent();
        // If resolving the view model throws, the exception is discarded and both ViewModel and
        // DataContext stay unset.
        try
        {
            ViewModel = App.Services.GetRequiredService<PrintersViewModel>();
            DataContext = ViewModel;
        }
        catch { }
    }

    private async void ManagePrinter_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when the clicked button's DataContext is a PrinterInfo; any other sender does
        // nothing.
        if (sender is Microsoft.UI.Xaml.Controls.Button button && button.DataContext is PrinterInfo printer)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = $"Manage '{printer.Name}'",
                Content = "Choose what to open:",
                PrimaryButtonText = "Open Queue",
                SecondaryButtonText = "Open Printer Settings",
                CloseButtonText = "Cancel"
            };

            // Cancel returns None, which matches neither branch, so nothing opens.
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                await OpenPrinterQueueAsync(printer.Name);
            }
            else if (result == ContentDialogResult.Secondary)
            {
                await OpenPrinterSettingsAsync(printer.Name);
            }
        }
    }

    private static async Task OpenPrinterQueueAsync(string printerName)
    {
        // Escaping keeps spaces or ampersands from breaking the query, so "Office Printer" becomes
        // "Office%20Printer".
        string encodedName = Uri.EscapeDataString(printerName);
        var uri = new Uri($"ms-print-queue:?queue-name={encodedName}");
        var success = await Windows.System.Launcher.LaunchUriAsync(uri);
        if (!success)
        {
            // Doubling quotes keeps a name containing a quote inside the quoted /n argument.
            string cleanName = printerName.Replace("\"", "\"\"");
            var psi = new ProcessStartInfo
            {
                FileName = "rundll32.exe",
                Arguments = $"printui.dll,PrintUIEntry /o /n \"{cleanName}\"",
                UseShellExecute = true
            };
            Process.Start(psi);
        }
    }

    private static async Task OpenPrinterSettingsAsync(string printerName)
    {
        var uri = new Uri("ms-settings:printers");
        var success = await Windows.System.Launcher.LaunchUriAsync(uri);
        // Falls back to the Control Panel printers folder.
        if (!success)
        {
            Process.Start(new ProcessStartInfo { FileName = "control.exe", Arguments = "printers", UseShellExecute = true });
        }
    }
}
