/*
 * Hosts the navigation shell: a menu selection maps by its tag to a page type shown in a content
 * frame, starting on the dashboard. The constructor also starts loading a header icon in the
 * background. It downloads an admin-set icon URL into a branding folder under the data directory
 * and saves that path to the config, or shows a glyph when no icon file is usable. Each close
 * re-reads the MinimizeToTray setting. When it is set, the close is cancelled and the window hides
 * behind a tray icon whose menu can reopen the window or exit. The _isExiting flag lets Exit get
 * past the hide.
 */
using System.Net.Http;
using CommunityToolkit.Mvvm.Input;
using H.NotifyIcon;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PrinterAgent.App.Views.Pages;
using PrinterAgent.Core.Services;
using CoreAppConfig = PrinterAgent.Core.Models.AppConfig;

namespace PrinterAgent.App;

public sealed partial class MainWindow : Window
{
    private readonly IConfigService _configService;
    /// <summary>
    /// One client for the window's lifetime, used only to download the icon.
    /// </summary>
    private readonly HttpClient _httpClient = new();
    /// <summary>
    /// Created the first time the window is closed to the tray.
    /// </summary>
    private TaskbarIcon? _trayIcon;
    /// <summary>
    /// Set by the tray Exit item so the Closing handler lets the close proceed instead of hiding
    /// the window again.
    /// </summary>
    private bool _isExiting;

    public MainWindow()
    {
        this.InitializeComponent();
        // Resolved from the container that App built in OnLaunched; later code still treats a null
        // service as possible.
        _configService = App.Services.GetService<IConfigService>()!;
        
        // Auto-navigate to dashboard on startup
        MainNav.SelectedItem = MainNav.MenuItems[0];
        // Navigates explicitly; NavigateToPage skips a repeat navigation if SelectionChanged has
        // already shown the dashboard.
        NavigateToPage("Dashboard");
        
        // Not awaited, so the constructor returns while the icon loads; UI changes go through the
        // dispatcher queue.
        _ = LoadHeaderIconAsync();

        AppWindow.Closing += AppWindow_Closing;
    }

    /// <summary>
    /// While MinimizeToTray is set, closing hides the window to the tray instead of ending the app.
    /// </summary>
    private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Loads the config on every close, so a changed setting applies at once. A null service
        // counts as the setting being off, and a real close also disposes the tray icon.
        if (_isExiting || _configService?.Load().MinimizeToTray != true)
        {
            _trayIcon?.Dispose();
            return;
        }

        // Cancelling the close keeps the window and the app alive; the window is only hidden.
        args.Cancel = true;
        EnsureTrayIcon();
        sender.Hide();
    }

    private void EnsureTrayIcon()
    {
        // The icon is created once and reused on every later close.
        if (_trayIcon != null)
        {
            return;
        }

        // The default PopupMenu mode runs each item's Command and never raises Click.
        var openItem = new MenuFlyoutItem { Text = "Open", Command = new RelayCommand(ShowFromTray) };
        var exitItem = new MenuFlyoutItem { Text = "Exit", Command = new RelayCommand(ExitFromTray) };
        var menu = new MenuFlyout();
        menu.Items.Add(openItem);
        menu.Items.Add(exitItem);

        // The icon is generated from text, so no image file is needed.
        _trayIcon = new TaskbarIcon
        {
            ToolTipText = "Printer Agent",
            IconSource = new GeneratedIconSource
            {
                Text = "PA",
                Foreground = new SolidColorBrush(Colors.White),
                Background = new SolidColorBrush(Colors.SteelBlue)
            },
            ContextFlyout = menu,
            LeftClickCommand = new RelayCommand(ShowFromTray)
        };
        // An icon made in code rather than placed in XAML must be created explicitly.
        _trayIcon.ForceCreate(false);
    }

    private void ShowFromTray()
    {
        // Enqueued so that Show and Activate run on the window's dispatcher thread.
        DispatcherQueue.TryEnqueue(() =>
        {
            AppWindow.Show();
            Activate();
        });
    }

    private void ExitFromTray()
    {
        _isExiting = true;
        _trayIcon?.Dispose();
        Application.Current.Exit();
    }

    private async Task LoadHeaderIconAsync()
    {
        if (_configService is null)
        {
            ShowFallbackHeaderIcon();
            return;
        }

        var config = _configService.Load();
        var cachedIconPath = await EnsureLocalIconAsync(config);

        // A recorded path whose file has gone is treated the same as having no icon.
        if (string.IsNullOrWhiteSpace(cachedIconPath) || !File.Exists(cachedIconPath))
        {
            ShowFallbackHeaderIcon();
            return;
        }

        var normalizedPath = cachedIconPath.Replace("\\", "/");
        var iconUri = new Uri($"file:///{normalizedPath}");

        DispatcherQueue.TryEnqueue(() =>
        {
            AppIconImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(iconUri);
            AppIconImage.Visibility = Visibility.Visible;
            AppIconGlyph.Visibility = Visibility.Collapsed;
        });
    }

    /// <summary>
    /// Downloads the icon on every call when AdminManagedIconUrl is a valid absolute URI;
    /// CachedIconSourceUrl is written but never compared. If the URL is missing or invalid, or any
    /// step fails, it returns the earlier cached path if that file still exists, and null
    /// otherwise.
    /// </summary>
    private async Task<string?> EnsureLocalIconAsync(CoreAppConfig config)
    {
        var existingPath = config.CachedIconPath;
        var hasExisting = !string.IsNullOrWhiteSpace(existingPath) && File.Exists(existingPath);

        if (string.IsNullOrWhiteSpace(config.AdminManagedIconUrl))
        {
            return hasExisting ? existingPath : null;
        }

        if (!Uri.TryCreate(config.AdminManagedIconUrl, UriKind.Absolute, out var remoteUri))
        {
            return hasExisting ? existingPath : null;
        }

        try
        {
            var extension = Path.GetExtension(remoteUri.AbsolutePath);
            // Takes the extension from the URL path and uses .png when it is missing or longer
            // than five characters including the dot; for example, "/logo.svg" keeps ".svg" and
            // "/icon" gets ".png".
            if (string.IsNullOrWhiteSpace(extension) || extension.Length > 5)
            {
                extension = ".png";
            }

            var dataDir = _configService?.GetDataDirectory();
            if (string.IsNullOrWhiteSpace(dataDir))
            {
                return hasExisting ? existingPath : null;
            }

            var brandingDir = Path.Combine(dataDir, "branding");
            Directory.CreateDirectory(brandingDir);
            // The file name is fixed, so a new download overwrites the last icon that has the same
            // extension.
            var localIconPath = Path.Combine(brandingDir, $"app-icon{extension.ToLowerInvariant()}");

            await using var remoteStream = await _httpClient.GetStreamAsync(remoteUri);
            // The copy goes to a temporary file that replaces the icon only once complete, so a
            // failed copy leaves the cached icon whole.
            var tempIconPath = localIconPath + ".tmp";
            await using (var localStream = File.Create(tempIconPath))
            {
                await remoteStream.CopyToAsync(localStream);
            }
            // Overwrites any existing icon in one move after the copy has finished.
            File.Move(tempIconPath, localIconPath, true);

            config.CachedIconPath = localIconPath;
            config.CachedIconSourceUrl = config.AdminManagedIconUrl;
            // Saves the whole config object that was loaded earlier, now with the new icon path
            // and source URL.
            _configService?.Save(config);

            return localIconPath;
        }
        catch
        {
            // Any download or file error falls back to the earlier icon, so the header never loses
            // an icon it already had.
            return hasExisting ? existingPath : null;
        }
    }

    private void ShowFallbackHeaderIcon()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            AppIconImage.Source = null;
            AppIconImage.Visibility = Visibility.Collapsed;
            AppIconGlyph.Visibility = Visibility.Visible;
        });
    }

    private void MainNav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.IsSettingsSelected)
        {
            NavigateToPage("Settings");
            return;
        }

        if (args.SelectedItemContainer is NavigationViewItemBase item)
        {
            var tag = item.Tag?.ToString();
            if (!string.IsNullOrWhiteSpace(tag))
            {
                NavigateToPage(tag);
            }
        }
    }

    private void NavigateToPage(string tag)
    {
        // An unknown tag falls back to the dashboard.
        Type pageType = tag switch
        {
            "Dashboard" => typeof(DashboardPage),
            "Printers" => typeof(PrintersPage),
            "Drivers" => typeof(DriversPage),
            "Diagnostics" => typeof(DiagnosticsPage),
            "Support" => typeof(SupportPage),
            "Settings" => typeof(SettingsPage),
            "License" => typeof(LicensePage),
            "About" => typeof(AboutPage),
            _ => typeof(DashboardPage)
        };

        // Skipping navigation to the page already shown avoids a duplicate back-stack entry when
        // an item is reselected.
        if (ContentFrame.CurrentSourcePageType != pageType)
        {
            ContentFrame.Navigate(pageType);
        }
    }
}
