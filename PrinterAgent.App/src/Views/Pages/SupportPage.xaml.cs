/*
 * Shows the support page, letting users open docs and the forum and submit support issues, with
 * issue submission allowed only on a paid license. On first load, and when the ticket button is
 * clicked, EnsurePaidSupportAsync checks the license state and then shows either an upgrade prompt
 * or the issue form. The form's text goes to SubmitIssueAsync, which posts it with headers built
 * from the license key and falls back to a legacy endpoint on a 404. Results appear in dialogs,
 * and a failure dialog offers the support portal. Every site link is built from the AppConfig
 * loaded in the constructor.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PrinterAgent.App.ViewModels;
using PrinterAgent.Core.Enums;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Services;
using Windows.System;

namespace PrinterAgent.App.Views.Pages;

public sealed partial class SupportPage : Page
{
    /// <summary>
    /// These services come from GetService and may be null, so each use checks first. With no
    /// license service, access is granted but submission stops for lack of a key. With no API
    /// client, submission shows the failure dialog.
    /// </summary>
    private readonly IConfigService? _configService;
    private readonly ILicenseService? _licenseService;
    private readonly IApiClient? _apiClient;
    private readonly ILogger<SupportPage>? _logger;
    /// <summary>
    /// Starts as a default instance so the URL helpers still work when Load returns null or the
    /// constructor's try block throws.
    /// </summary>
    private AppConfig _appConfig = new();
    /// <summary>
    /// Loaded can fire more than once, for example when the page re-enters the visual tree, so this
    /// flag limits the automatic issue prompt to the first load.
    /// </summary>
    private bool _supportEntryHandled;

    public SupportViewModel ViewModel { get; }

    public SupportPage()
    {
        InitializeComponent();
        try
        {
            // The view model is required; the other services are optional lookups that callers
            // null-check later.
            ViewModel = App.Services.GetRequiredService<SupportViewModel>();
            _configService = App.Services.GetService<IConfigService>();
            _licenseService = App.Services.GetService<ILicenseService>();
            _apiClient = App.Services.GetService<IApiClient>();
            _logger = App.Services.GetService<ILogger<SupportPage>>();

            // A null result from Load leaves the default AppConfig in place.
            var loadedConfig = _configService?.Load();
            if (loadedConfig is not null)
            {
                _appConfig = loadedConfig;
            }

            // Set the DataContext to the ViewModel for data binding
            DataContext = ViewModel;
        }
        catch { }

        // Subscribed outside the try block, so the first-load prompt is wired up even when service
        // resolution or config loading throws.
        Loaded += SupportPage_Loaded;
    }

    private async void SupportPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (_supportEntryHandled)
        {
            return;
        }

        // The flag is set before the first await, so a second Loaded event arriving during the
        // license check or dialog returns at once.
        _supportEntryHandled = true;

        // When the license is not eligible, EnsurePaidSupportAsync has already shown the upgrade
        // prompt, so returning here is all that is left to do.
        var canAccess = await EnsurePaidSupportAsync();
        if (!canAccess)
        {
            return;
        }

        await ShowIssueSubmissionDialogAsync();
    }

    private async void ViewDocs_Click(object sender, RoutedEventArgs e)
    {
        // SupportPath may be relative or absolute; BuildSiteUrl handles both cases.
        var url = BuildSiteUrl(_appConfig.SupportPath);
        await OpenUrlAsync(url);
    }

    private async void VisitForum_Click(object sender, RoutedEventArgs e)
    {
        // The forum path is fixed, like the pricing page's.
        var url = BuildSiteUrl("/forum");
        await OpenUrlAsync(url);
    }

    private async void OpenTicket_Click(object sender, RoutedEventArgs e)
    {
        var canAccess = await EnsurePaidSupportAsync();
        if (!canAccess)
        {
            return;
        }

        await ShowIssueSubmissionDialogAsync();
    }

    /// <summary>
    /// Returns true without prompting when no license service is registered. Otherwise it reads the
    /// current license state and returns true only for the states accepted by
    /// IsPaidSupportEligible. For any other state it shows the upgrade prompt and returns false.
    /// </summary>
    private async Task<bool> EnsurePaidSupportAsync()
    {
        if (_licenseService is null)
        {
            return true;
        }

        var licenseInfo = await _licenseService.GetCurrentStateAsync();
        if (IsPaidSupportEligible(licenseInfo.State))
        {
            return true;
        }

        await ShowUpgradePromptAsync();
        return false;
    }

    /// <summary>
    /// Only the primary button opens the pricing page; closing the dialog or choosing "Not now"
    /// does nothing more.
    /// </summary>
    private async Task ShowUpgradePromptAsync()
    {
        var dialog = new ContentDialog
        {
            Title = "Upgrade to unlock premium support",
            Content = "Thank you for trying Printer Agent. Priority support and direct ticket handling are available on paid plans. Upgrade now to get faster issue resolution, dedicated assistance, and uninterrupted productivity.",
            PrimaryButtonText = "Upgrade now",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            await OpenUrlAsync(BuildSiteUrl("/pricing"));
        }
    }

    /// <summary>
    /// The dictionary ignores key case, so adding a header later under different casing replaces
    /// the entry instead of duplicating it. The correlation ID is a fresh GUID in "N" format (32
    /// hex digits, no hyphens) after the "cid-desktop-" prefix, so each call, including the legacy
    /// retry's shared set, carries one ID per submission. The device header is added only when a
    /// fingerprint is configured.
    /// </summary>
    private Dictionary<string, string> BuildSupportHeaders(string licenseKey)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Authorization"] = $"Bearer {licenseKey.Trim()}",
            ["Accept"] = "application/json",
            ["X-Correlation-ID"] = $"cid-desktop-{Guid.NewGuid():N}"
        };

        if (!string.IsNullOrWhiteSpace(_appConfig.MachineFingerprint))
        {
            headers["X-Device-ID"] = _appConfig.MachineFingerprint;
        }

        return headers;
    }

    /// <summary>
    /// Builds the issue form in code and waits for it to close before submitting. The dialog must
    /// be closed before SubmitIssueAsync shows its own result dialog, because WinUI allows only one
    /// ContentDialog open at a time.
    /// </summary>
    private async Task ShowIssueSubmissionDialogAsync()
    {
        var subjectBox = new TextBox
        {
            PlaceholderText = "Short summary of the issue"
        };

        var detailsBox = new TextBox
        {
            PlaceholderText = "Describe what happened, expected behavior, and steps to reproduce",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 120
        };

        var contactBox = new TextBox
        {
            PlaceholderText = "Contact email (optional)"
        };

        // Hidden until validation fails; the brush is looked up from the app's theme resources.
        var validationText = new TextBlock
        {
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
            Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap
        };

        var panel = new StackPanel
        {
            Spacing = 10,
            Width = 560,
            Children =
            {
                new TextBlock { Text = "Tell us about the issue and we will route it to support." },
                subjectBox,
                detailsBox,
                contactBox,
                validationText
            }
        };

        var dialog = new ContentDialog
        {
            Title = "Submit support issue",
            PrimaryButtonText = "Send",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = panel,
            XamlRoot = XamlRoot
        };

        // Setting Cancel keeps the dialog open when the subject or details are blank or
        // whitespace, so the Primary result below only ever follows valid input. The contact field
        // is optional and not checked.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (string.IsNullOrWhiteSpace(subjectBox.Text) || string.IsNullOrWhiteSpace(detailsBox.Text))
            {
                validationText.Text = "Please provide both a subject and issue details before sending.";
                validationText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            await SubmitIssueAsync(subjectBox.Text, detailsBox.Text, contactBox.Text);
        }
    }

    /// <summary>
    /// Every failure path, including thrown exceptions, ends in the failure dialog instead of
    /// propagating out of the async void callers.
    /// </summary>
    private async Task SubmitIssueAsync(string subject, string details, string contact)
    {
        try
        {
            if (_apiClient is null)
            {
                await ShowSubmissionFailureWithFallbackAsync("Support service is unavailable right now.");
                return;
            }

            var licenseInfo = _licenseService is null ? null : await _licenseService.GetCurrentStateAsync();
            var licenseKey = licenseInfo?.LicenseKey;
            // The license key is the bearer token, so a missing or blank key stops here before any
            // request is sent.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                await ShowSubmissionFailureWithFallbackAsync("No active license token was found for support authentication.");
                return;
            }

            var licenseState = licenseInfo?.State.ToString() ?? "Unknown";
            var supportHeaders = BuildSupportHeaders(licenseKey);
            // Text is trimmed and a blank contact becomes null. The timestamp is taken in UTC.
            var payload = new
            {
                subject = subject.Trim(),
                details = details.Trim(),
                contactEmail = string.IsNullOrWhiteSpace(contact) ? null : contact.Trim(),
                source = "desktop-app",
                licenseState,
                timestamp = DateTime.UtcNow
            };

            var response = await _apiClient.PostAsync<SupportTicketEnvelope>("support/tickets", payload, supportHeaders);
            // A 404 from the current endpoint is treated as a server that only has the legacy
            // route. The retry sends a reshaped payload (message instead of details, a fixed
            // "medium" priority, and source data nested under metadata) with the same headers,
            // then returns without running the checks below.
            if (response.StatusCode == (int)HttpStatusCode.NotFound)
            {
                var legacyPayload = new
                {
                    subject = subject.Trim(),
                    message = details.Trim(),
                    priority = "medium",
                    metadata = new
                    {
                        source = "desktop-app",
                        timestamp = DateTime.UtcNow,
                        licenseState
                    }
                };

                var legacyResponse = await _apiClient.PostAsync<LegacyTicketEnvelope>("tickets", legacyPayload, supportHeaders);
                // Success requires both the transport-level flag and the Success field in the
                // body; either being false leads to the failure path.
                if (legacyResponse.Success && legacyResponse.Data?.Success == true)
                {
                    var legacyTicketId = legacyResponse.Data?.Data?.Ticket?.Id;
                    var message = legacyTicketId.HasValue
                        ? $"Your issue has been submitted successfully. Reference ID: {legacyTicketId.Value}"
                        : "Your issue has been submitted. Our support team will contact you shortly.";
                    await ShowInfoDialogAsync("Issue submitted", message);
                }
                else
                {
                    // Prefers the server's own error text, falling back to the client's error when
                    // the body has none; both may be empty, which the failure dialog handles.
                    var legacyError = legacyResponse.Data?.Error;
                    if (string.IsNullOrWhiteSpace(legacyError))
                    {
                        legacyError = legacyResponse.Error;
                    }

                    await ShowSubmissionFailureWithFallbackAsync(legacyError);
                }
                return;
            }

            // A successful body without a ticket ID still counts as submitted and shows the
            // generic confirmation.
            if (response.Success && response.Data?.Success == true)
            {
                var ticketId = response.Data?.Data?.TicketId;
                var message = string.IsNullOrWhiteSpace(ticketId)
                    ? "Your issue has been submitted. Our support team will contact you shortly."
                    : $"Your issue has been submitted successfully. Ticket ID: {ticketId}";
                await ShowInfoDialogAsync("Issue submitted", message);
            }
            else
            {
                var error = response.Data?.Error;
                if (string.IsNullOrWhiteSpace(error))
                {
                    error = response.Error;
                }

                await ShowSubmissionFailureWithFallbackAsync(error);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to submit support ticket");
            await ShowSubmissionFailureWithFallbackAsync(ex.Message);
        }
    }

    /// <summary>
    /// A blank error gives only the base sentence, and any other error is appended after it. The
    /// portal button reuses SupportPath, the same target as the docs button.
    /// </summary>
    private async Task ShowSubmissionFailureWithFallbackAsync(string? error)
    {
        var message = string.IsNullOrWhiteSpace(error)
            ? "We couldn't submit your issue at the moment."
            : $"We couldn't submit your issue at the moment. {error}";

        var dialog = new ContentDialog
        {
            Title = "Submission failed",
            Content = message,
            PrimaryButtonText = "Open support portal",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            await OpenUrlAsync(BuildSiteUrl(_appConfig.SupportPath));
        }
    }

    /// <summary>
    /// Response shape requested from PostAsync for the current ticket endpoint; its ticket ID is a
    /// string.
    /// </summary>
    private sealed class SupportTicketEnvelope
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public SupportTicketResult? Data { get; set; }
    }

    private sealed class SupportTicketResult
    {
        public string? TicketId { get; set; }
    }

    /// <summary>
    /// Response shape for the legacy endpoint, where the ticket is nested one level deeper and its
    /// ID is a nullable integer, hence the HasValue check when reporting.
    /// </summary>
    private sealed class LegacyTicketEnvelope
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public LegacyTicketData? Data { get; set; }
    }

    private sealed class LegacyTicketData
    {
        public LegacyTicket? Ticket { get; set; }
    }

    private sealed class LegacyTicket
    {
        public int? Id { get; set; }
    }

    private async Task ShowInfoDialogAsync(string title, string content)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            CloseButtonText = "OK",
            XamlRoot = XamlRoot
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Only Active and ActiveArchived qualify; every other LicenseState gets the upgrade prompt.
    /// </summary>
    private static bool IsPaidSupportEligible(LicenseState state)
    {
        return state == LicenseState.Active || state == LicenseState.ActiveArchived;
    }

    /// <summary>
    /// Uses a built-in base when SiteBaseUrl is blank and otherwise trims its trailing slashes. A
    /// blank path returns the base alone, and an absolute path is returned unchanged. Otherwise
    /// exactly one slash joins the two: a base "B/" with path "forum" gives "B/forum", and with
    /// path "/forum" the result is the same.
    /// </summary>
    private string BuildSiteUrl(string path)
    {
        var baseUrl = string.IsNullOrWhiteSpace(_appConfig.SiteBaseUrl)
            ? "https://support-portal.example"
            : _appConfig.SiteBaseUrl.TrimEnd('/');

        if (string.IsNullOrWhiteSpace(path))
        {
            return baseUrl;
        }

        if (Uri.TryCreate(path, UriKind.Absolute, out _))
        {
            return path;
        }

        var normalizedPath = path.StartsWith("/", StringComparison.Ordinal) ? path : $"/{path}";
        return $"{baseUrl}{normalizedPath}";
    }

    /// <summary>
    /// A string that does not parse as an absolute URI is ignored without notice, and the
    /// launcher's result is not checked.
    /// </summary>
    private static async Task OpenUrlAsync(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            await Launcher.LaunchUriAsync(uri);
        }
    }
}
