/*
 * Code-behind for a settings page that switches between three section panels and runs a license
 * activation dialog. Clicks go to SettingsViewModel commands, then UpdateSectionVisibility
 * re-reads the view model's selection flags. The activation dialog is built once in code and
 * reused, and SyncDialogState copies the view model's error and busy state into its controls. Link
 * handlers join paths from the loaded AppConfig onto a base URL and pass the result to the system
 * launcher. If services fail to resolve, ViewModel stays null and each handler falls back.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using PrinterAgent.App.ViewModels;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Services;

namespace PrinterAgent.App.Views.Pages
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Dialog controls are created with the page and stay alive across openings, so
        /// BuildActivationDialog and SyncDialogState can reach them directly.
        /// </summary>
        private readonly TextBox _dialogLicenseKeyTextBox = new();
        private readonly TextBlock _dialogErrorTextBlock = new();
        private readonly ProgressRing _dialogProgressRing = new()
        {
            Width = 20,
            Height = 20
        };
        private readonly Button _dialogActivateButton = new();
        private readonly ContentDialog _activationDialog;
        private readonly IConfigService? _configService;
        /// <summary>
        /// Starts as a default AppConfig so BuildSiteUrl has a value to read even when loading
        /// fails or returns null.
        /// </summary>
        private readonly AppConfig _appConfig = new();

        public SettingsViewModel ViewModel { get; }

        public SettingsPage()
        {
            InitializeComponent();
            // Built before the try block, so the dialog exists even if resolving services throws.
            _activationDialog = BuildActivationDialog();
            try
            {
                // GetRequiredService throws if the view model is not registered. The empty catch
                // then leaves ViewModel null, _appConfig at its default and DataContext unset.
                ViewModel = App.Services.GetRequiredService<SettingsViewModel>();
                _configService = App.Services.GetService<IConfigService>();
                // With no IConfigService registered, the null-conditional skips Load and the
                // default config is kept.
                var loadedConfig = _configService?.Load();
                if (loadedConfig != null)
                {
                    _appConfig = loadedConfig;
                }
                DataContext = ViewModel;
            }
            catch
            {
            }

            // Runs outside the try so the panels get a defined state in both outcomes.
            UpdateSectionVisibility();
        }

        private void ShowGeneralSection_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                return;
            }

            // The command changes the view model's selection flags. Panel visibility is then
            // refreshed here rather than through bindings.
            ViewModel.ShowGeneralCommand.Execute(null);
            UpdateSectionVisibility();
        }

        private void ShowVersionUpdateSection_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                return;
            }

            ViewModel.ShowVersionUpdateCommand.Execute(null);
            UpdateSectionVisibility();
        }

        private void ShowAboutSection_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                return;
            }

            ViewModel.ShowAboutCommand.Execute(null);
            UpdateSectionVisibility();
        }

        private async void ActivateProNow_Click(object sender, RoutedEventArgs e)
        {
            // Clears the previous key and error so a reopened dialog starts empty. SyncDialogState
            // then hides the error text and resets the busy indicators.
            _dialogLicenseKeyTextBox.Text = string.Empty;
            if (ViewModel != null)
            {
                ViewModel.ActivationError = null;
            }
            SyncDialogState();
            // A ContentDialog needs a XamlRoot before ShowAsync, so it is taken from this page on
            // each opening.
            _activationDialog.XamlRoot = XamlRoot;
            await _activationDialog.ShowAsync();
        }

        private async void LostKey_Click(object sender, RoutedEventArgs e)
        {
            await OpenUrlAsync(BuildSiteUrl(_appConfig.SupportPath));
        }

        private async void OpenVersionHistory_Click(object sender, RoutedEventArgs e)
        {
            await OpenUrlAsync(BuildSiteUrl(_appConfig.ChangelogPath));
        }

        private async void OpenEula_Click(object sender, RoutedEventArgs e)
        {
            await OpenUrlAsync(BuildSiteUrl(_appConfig.EulaPath));
        }

        private async void OpenPrivacyPolicy_Click(object sender, RoutedEventArgs e)
        {
            await OpenUrlAsync(BuildSiteUrl(_appConfig.PrivacyPolicyPath));
        }

        private async void OpenUninstallGuide_Click(object sender, RoutedEventArgs e)
        {
            await OpenUrlAsync(BuildSiteUrl(_appConfig.UninstallGuidePath));
        }

        private async void DialogActivateNow_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                return;
            }

            // Activation runs inside the view model. Its error and busy flags are copied into the
            // dialog only after the await completes.
            var activated = await ViewModel.ActivateLicenseAsync(_dialogLicenseKeyTextBox.Text);
            SyncDialogState();
            // The dialog is hidden only on success, so after a failed attempt it stays open and
            // shows the error text set by SyncDialogState.
            if (activated)
            {
                _activationDialog.Hide();
            }
            UpdateSectionVisibility();
        }

        private void UpdateSectionVisibility()
        {
            // Without a view model, the General section is the one shown.
            if (ViewModel == null)
            {
                GeneralSectionPanel.Visibility = Visibility.Visible;
                VersionUpdateSectionPanel.Visibility = Visibility.Collapsed;
                AboutSectionPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Each panel follows its own flag. Panel visibility depends only on what the view
            // model reports, so several flags being true shows several panels.
            GeneralSectionPanel.Visibility = ViewModel.IsGeneralSelected ? Visibility.Visible : Visibility.Collapsed;
            VersionUpdateSectionPanel.Visibility = ViewModel.IsVersionUpdateSelected ? Visibility.Visible : Visibility.Collapsed;
            AboutSectionPanel.Visibility = ViewModel.IsAboutSelected ? Visibility.Visible : Visibility.Collapsed;
        }

        private ContentDialog BuildActivationDialog()
        {
            // Example key format shown to the user as a hint. It is not checked here.
            _dialogLicenseKeyTextBox.PlaceholderText = "e.g. PRO-f71f28ec-b67f-4471-b99a-7f035e9e52cc-1YEAR";
            _dialogErrorTextBlock.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
            _dialogErrorTextBlock.TextWrapping = TextWrapping.Wrap;
            _dialogErrorTextBlock.Visibility = Visibility.Collapsed;

            _dialogActivateButton.Content = "Activate Now";
            // The handler is attached once because this method runs only from the constructor.
            _dialogActivateButton.Click += DialogActivateNow_Click;
            _dialogActivateButton.Style = (Style)Application.Current.Resources["AccentButtonStyle"];

            var actionRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            actionRow.Children.Add(_dialogActivateButton);
            actionRow.Children.Add(_dialogProgressRing);

            var content = new StackPanel
            {
                Width = 520,
                Spacing = 12
            };
            content.Children.Add(new TextBlock
            {
                Text = "Enter your license key",
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            });
            content.Children.Add(_dialogLicenseKeyTextBox);
            content.Children.Add(_dialogErrorTextBlock);
            content.Children.Add(actionRow);

            // The only built-in button is Close. Activation goes through the custom button so the
            // page decides when the dialog hides.
            return new ContentDialog
            {
                Title = "Activate Pro now",
                CloseButtonText = "Close",
                Content = content
            };
        }

        private void SyncDialogState()
        {
            if (ViewModel == null)
            {
                _dialogErrorTextBlock.Text = string.Empty;
                _dialogErrorTextBlock.Visibility = Visibility.Collapsed;
                _dialogProgressRing.IsActive = false;
                _dialogActivateButton.IsEnabled = true;
                return;
            }

            _dialogErrorTextBlock.Text = ViewModel.ActivationError ?? string.Empty;
            // Whitespace-only errors count as empty and keep the text block collapsed.
            _dialogErrorTextBlock.Visibility = string.IsNullOrWhiteSpace(ViewModel.ActivationError) ? Visibility.Collapsed : Visibility.Visible;
            _dialogProgressRing.IsActive = ViewModel.IsActivating;
            _dialogActivateButton.IsEnabled = !ViewModel.IsActivating;
        }

        private static async Task OpenUrlAsync(string url)
        {
            // Strings that are not absolute URIs are ignored without a message, and the launcher's
            // result is not checked.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                await Windows.System.Launcher.LaunchUriAsync(uri);
            }
        }

        private string BuildSiteUrl(string path)
        {
            // A trailing slash is trimmed so that joining with a slash-prefixed path gives exactly
            // one separator. A blank SiteBaseUrl falls back to the fixed default.
            var baseUrl = string.IsNullOrWhiteSpace(_appConfig.SiteBaseUrl)
                ? "https://product-site.example"
                : _appConfig.SiteBaseUrl.TrimEnd('/');

            if (string.IsNullOrWhiteSpace(path))
            {
                return baseUrl;
            }

            if (Uri.TryCreate(path, UriKind.Absolute, out _))
            {
                return path;
            }

            var normalizedPath = path.StartsWith("/", StringComparison.Ordinal)
                ? path
                : $"/{path}";

            return $"{baseUrl}{normalizedPath}";
        }
    }
}
