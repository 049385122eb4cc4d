/*
 * Backs a settings page by loading AppConfig into observable properties, saving the whole config
 * whenever the user changes one, and applying theme and auto-start changes immediately. The
 * _isInitializing flag stops the change handlers from saving while values are assigned in bulk at
 * load or reset. Licence state comes from the licence service on construction and on each
 * StateChanged event, and is assigned through the UI dispatcher queue. Setting LicenseInfo
 * re-raises every derived licence property, so the page's text and visibility follow it.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using PrinterAgent.Core.Enums;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Services;

using System.Threading.Tasks;
using Microsoft.UI.Dispatching;

namespace PrinterAgent.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
	private readonly IConfigService _configService;
	private readonly ILicenseService _licenseService;
	/// <summary>
	/// Used to marshal licence results onto the UI thread.
	/// </summary>
	private readonly DispatcherQueue _dispatcherQueue;
	/// <summary>
	/// Snapshot of the stored config, replaced by a fresh load on every save.
	/// </summary>
	private AppConfig _config;
	/// <summary>
	/// While true, the property change handlers skip saving and applying.
	/// </summary>
	private bool _isInitializing;
	
	public SettingsViewModel(IConfigService configService, ILicenseService licenseService)
	{
		_configService = configService;
		_licenseService = licenseService;
		// Resolved from the container rather than injected, so App.Services must already hold a
		// DispatcherQueue when this is constructed.
		_dispatcherQueue = App.Services.GetRequiredService<DispatcherQueue>();
		_config = _configService.Load();
		
		ThemeOptions = new[] { "System", "Light", "Dark" };
		LanguageOptions = new[] { "English" };
		TelemetryOptions = new[] { "Allow", "Don't Allow" };
		AppVersion = "1.0.0";
		
		// Runs before the licence subscription; it assigns values without saving and applies the
		// theme once.
		LoadConfigState();
		
		// The subscription re-reads state on every change the service reports; the initial refresh
		// is discarded because a constructor cannot await it.
		_licenseService.StateChanged += (_, _) => _ = RefreshLicenseStateAsync();
		_ = RefreshLicenseStateAsync();
	}

	public IReadOnlyList<string> ThemeOptions { get; }
	public IReadOnlyList<string> LanguageOptions { get; }
	public IReadOnlyList<string> TelemetryOptions { get; }
	public string AppVersion { get; }

	/// <summary>
	/// Matching ignores case, so "general" also selects the General section.
	/// </summary>
	public bool IsGeneralSelected => string.Equals(SelectedSection, "General", StringComparison.OrdinalIgnoreCase);
	public bool IsVersionUpdateSelected => string.Equals(SelectedSection, "VersionUpdate", StringComparison.OrdinalIgnoreCase);
	public bool IsAboutSelected => string.Equals(SelectedSection, "About", StringComparison.OrdinalIgnoreCase);

	[ObservableProperty]
	private string _selectedSection = "General";

	[ObservableProperty]
	private string _selectedTheme = "System";

	[ObservableProperty]
	private string _selectedLanguage = "English";

	[ObservableProperty]
	private bool _runAutomatically = true;

	[ObservableProperty]
	private bool _minimizeToTray = true;
	
	[ObservableProperty]
	private string _selectedTelemetry = "Allow";

	[ObservableProperty]
	private DateTime? _lastUpdateCheck;

	/// <summary>
	/// The stored time is UTC (see RefreshVersionCheck) and is shown in local time with the general
	/// short "g" pattern.
	/// </summary>
	public string LastCheckedText => LastUpdateCheck is null
		? "Last checked: never"
		: $"Last checked: {LastUpdateCheck.Value.ToLocalTime():g}";
		
	[ObservableProperty]
	private LicenseInfo? _licenseInfo;

	/// <summary>
	/// A null LicenseInfo counts as not activated.
	/// </summary>
	public bool IsActivated => LicenseInfo?.State is LicenseState.Active or LicenseState.GracePeriod;
	public bool CanActivate => !IsActivated;
	public bool ShowLicenseDetails => IsActivated;
	
	[ObservableProperty]
	private string? _activationError;

	[ObservableProperty]
	private bool _isActivating;

	public string ActivationStatusText => !IsActivated ? "The Printer Agent is not activated." : "Activated";
	public string ActivationSubtext => !IsActivated ? "Enter your license key to unlock Pro features." : $"Tier: {LicenseTierText}";

	/// <summary>
	/// A null, empty or whitespace tier shows as "N/A".
	/// </summary>
	public string LicenseTierText => !string.IsNullOrWhiteSpace(LicenseInfo?.Tier)
		? LicenseInfo!.Tier!
		: "N/A";

	/// <summary>
	/// A missing ExpiresAt gives "N/A"; otherwise the long date pattern "D" in local time.
	/// </summary>
	public string LicenseExpiryText
		=> LicenseInfo?.ExpiresAt?.ToLocalTime().ToString("D") ?? "N/A";

	public string LicensedToText => !string.IsNullOrWhiteSpace(LicenseInfo?.HolderName)
		? LicenseInfo!.HolderName
		: "N/A";

	[RelayCommand]
	private void ShowGeneral() => SelectedSection = "General";

	[RelayCommand]
	private void ShowVersionUpdate() => SelectedSection = "VersionUpdate";

	[RelayCommand]
	private void ShowAbout() => SelectedSection = "About";

	[RelayCommand]
	private void ResetAllSettings()
	{
		// Reset to defaults
		_isInitializing = true;
		SelectedTheme = "System";
		SelectedLanguage = "English";
		RunAutomatically = true;
		MinimizeToTray = true;
		SelectedTelemetry = "Allow";
		_isInitializing = false;
		// Because the handlers were suppressed, one save plus explicit theme and auto-start calls
		// replace five separate saves.
		SaveConfig();
		ApplyTheme(SelectedTheme);
		App.ApplyAutoStart(RunAutomatically);
	}

	[RelayCommand]
	private void RefreshVersionCheck()
	{
		// Only stamps the current UTC time and saves it; LastCheckedText refreshes through
		// OnLastUpdateCheckChanged.
		LastUpdateCheck = DateTime.UtcNow;
		SaveConfig();
	}

	public async Task<bool> ActivateLicenseAsync(string licenseKey)
	{
		// A blank key is rejected without calling the licence service.
		if (string.IsNullOrWhiteSpace(licenseKey))
		{
			ActivationError = "Please enter a license key.";
			return false;
		}

		IsActivating = true;
		ActivationError = null;

		try
		{
			// The key is trimmed first, so "  ABC  " is sent as "ABC".
			var result = await _licenseService.ActivateAsync(licenseKey.Trim());
			if (result.State is LicenseState.Active or LicenseState.GracePeriod)
			{
				// The refresh only queues the LicenseInfo assignment on the dispatcher, so callers
				// may see true before IsActivated changes.
				await RefreshLicenseStateAsync();
				return true;
			}

			// Falls back to a generic message when the service gives none.
			ActivationError = string.IsNullOrWhiteSpace(result.ErrorMessage) ? "Invalid license key." : result.ErrorMessage;
			await RefreshLicenseStateAsync();
			return false;
		}
		finally
		{
			// Runs even if ActivateAsync throws, and that exception still reaches the caller.
			IsActivating = false;
		}
	}
	
	private void LoadConfigState()
	{
		_isInitializing = true;
		// A blank stored theme becomes "System"; language is always English and is not read from
		// config.
		SelectedTheme = string.IsNullOrWhiteSpace(_config.Theme) ? "System" : _config.Theme;
		SelectedLanguage = "English";
		RunAutomatically = _config.AutoStartEnabled;
		MinimizeToTray = _config.MinimizeToTray;
		SelectedTelemetry = _config.TelemetryOptIn ? "Allow" : "Don't Allow";
		LastUpdateCheck = _config.LastUpdateCheck;
		_isInitializing = false;
		// Applied directly because the theme handler was suppressed above.
		ApplyTheme(SelectedTheme);
	}

	/// <summary>
	/// Starts from the stored config, so licence fields saved since the page opened are kept, and
	/// changes only the settings this page owns.
	/// </summary>
	private void SaveConfig()
	{
		_config = _configService.Load();
		_config.Theme = SelectedTheme;
		_config.AutoStartEnabled = RunAutomatically;
		_config.MinimizeToTray = MinimizeToTray;
		// Opt-in is true only for "Allow", ignoring case; "Don't Allow" or any other text stores
		// false.
		_config.TelemetryOptIn = string.Equals(SelectedTelemetry, "Allow", StringComparison.OrdinalIgnoreCase);
		_config.LastUpdateCheck = LastUpdateCheck;
		_configService.Save(_config);
	}

	internal static void ApplyTheme(string selectedTheme)
	{
		// With no main window, or content that is not a FrameworkElement, nothing is applied.
		if (App.MainWindowInstance?.Content is not FrameworkElement rootElement)
			return;

		// "System" and any unrecognised text map to Default, which follows the OS theme.
		rootElement.RequestedTheme = selectedTheme switch
		{
			"Light" => ElementTheme.Light,
			"Dark" => ElementTheme.Dark,
			_ => ElementTheme.Default
		};
	}

	public async Task RefreshLicenseStateAsync()
	{
		var info = await _licenseService.GetCurrentStateAsync();
		// The assignment is queued so PropertyChanged fires on the UI thread even if the service
		// call finished elsewhere.
		_dispatcherQueue.TryEnqueue(() => LicenseInfo = info);
	}
	
	partial void OnSelectedSectionChanged(string value)
	{
		// These flags are computed from SelectedSection, so their changes must be raised by hand.
		OnPropertyChanged(nameof(IsGeneralSelected));
		OnPropertyChanged(nameof(IsVersionUpdateSelected));
		OnPropertyChanged(nameof(IsAboutSelected));
	}
	
	partial void OnSelectedThemeChanged(string value)
	{
		// Each handler below saves the full config, not just its own field.
		if (_isInitializing) return;
		SaveConfig();
		ApplyTheme(value);
	}
	
	partial void OnSelectedLanguageChanged(string value)
	{
		if (_isInitializing) return;
		SaveConfig();
	}
	
	partial void OnRunAutomaticallyChanged(bool value)
	{
		if (_isInitializing) return;
		SaveConfig();
		// Auto-start is applied with the new value after saving.
		App.ApplyAutoStart(value);
	}
	
	partial void OnMinimizeToTrayChanged(bool value)
	{
		if (_isInitializing) return;
		SaveConfig();
	}
	
	partial void OnSelectedTelemetryChanged(string value)
	{
		if (_isInitializing) return;
		SaveConfig();
	}
	
	partial void OnLastUpdateCheckChanged(DateTime? value)
		=> OnPropertyChanged(nameof(LastCheckedText));

	partial void OnLicenseInfoChanged(LicenseInfo? value)
	{
		// Every property derived from LicenseInfo is re-raised so bindings refresh together.
		OnPropertyChanged(nameof(IsActivated));
		OnPropertyChanged(nameof(CanActivate));
		OnPropertyChanged(nameof(ShowLicenseDetails));
		OnPropertyChanged(nameof(ActivationStatusText));
		OnPropertyChanged(nameof(ActivationSubtext));
		OnPropertyChanged(nameof(LicenseTierText));
		OnPropertyChanged(nameof(LicenseExpiryText));
		OnPropertyChanged(nameof(LicensedToText));
	}
}
