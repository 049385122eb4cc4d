/*
 * Shows the current license and lets the user activate with a key, deactivate, or force an online
 * check, all through the injected license service. The license snapshot is fetched off the UI
 * thread whenever the service raises StateChanged, then assigned on the UI dispatcher. That
 * assignment also refreshes the derived Features list. ActivateAsync reports failure text through
 * ActivationError and toggles IsActivating around the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Services;
using PrinterAgent.Core.Enums;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.Extensions.DependencyInjection;

namespace PrinterAgent.App.ViewModels;

public partial class LicenseViewModel : ObservableObject
{
    private readonly ILicenseService _licenseService;

    /// <summary>
    /// Setting this also raises PropertyChanged for Features, so the computed feature list is
    /// re-read by bindings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Features))]
    private LicenseInfo? _licenseInfo;

    /// <summary>
    /// Human-readable feature list for the UI.
    /// </summary>
    public IReadOnlyList<FeatureDisplayItem> Features => FormatFeatures(LicenseInfo?.Features);

    private static IReadOnlyList<FeatureDisplayItem> FormatFeatures(Dictionary<string, bool>? features)
    {
        // A missing feature dictionary yields an empty list rather than null, so bindings always
        // get a collection.
        if (features == null) return Array.Empty<FeatureDisplayItem>();

        // Map canonical feature names to user-friendly labels and icons.
        var displayMap = new Dictionary<string, (string Label, string Glyph)>
        {
            ["driver_scan"] = ("Driver Scanning", "\uE7F4"),
            ["event_monitoring"] = ("Event Monitoring", "\uE9D9"),
            ["priority_support"] = ("Priority Support", "\uE8E7"),
            ["phone_support"] = ("Phone Support", "\uE717"),
            ["live_chat"] = ("Live Chat", "\uE8B2"),
            ["bulk_operations"] = ("Bulk Operations", "\uE8AB"),
            ["fleet_management"] = ("Fleet Management", "\uE7C3"),
            ["custom_branding"] = ("Custom Branding", "\uE771"),
            ["sso_integration"] = ("SSO Integration", "\uE783"),
            ["basic_diagnostics"] = ("Basic Diagnostics", "\uE9D9"),
            ["advanced_diagnostics"] = ("Advanced Diagnostics", "\uE9D9"),
            ["driver_management"] = ("Driver Management", "\uE7F4"),
        };

        return features.Select(kvp =>
        {
            // Keys are lowercased before lookup, so "Driver_Scan" matches "driver_scan" and shows
            // "Driver Scanning". An unmapped key such as "foo" keeps its raw text as the label and
            // gets the default glyph.
            var (label, glyph) = displayMap.GetValueOrDefault(kvp.Key.ToLower(), (kvp.Key, "\uE8BD"));
            return new FeatureDisplayItem
            {
                Label = label,
                Glyph = glyph,
                Foreground = kvp.Value
                    ? new SolidColorBrush(Colors.Green)
                    : new SolidColorBrush(Colors.Gray)
            };
        }).ToList().AsReadOnly();
    }

    public class FeatureDisplayItem
    {
        public string Label { get; set; } = string.Empty;
        public string Glyph { get; set; } = string.Empty;
        public SolidColorBrush Foreground { get; set; } = new SolidColorBrush(Colors.Gray);
    }

    [ObservableProperty]
    private string _licenseKeyInput = string.Empty;

    [ObservableProperty]
    private bool _isActivating;

    [ObservableProperty]
    private string? _activationError;

    public LicenseViewModel(ILicenseService licenseService)
    {
        _licenseService = licenseService;

        // Subscribe to state changes from the main service
        _licenseService.StateChanged += (s, e) => UpdateLicenseInfo();

        // Loads the initial state. The call returns before the fetch completes, so LicenseInfo
        // starts null.
        UpdateLicenseInfo();
    }

    private void UpdateLicenseInfo()
    {
        // Runs without being awaited. The result is posted back through the DispatcherQueue taken
        // from App.Services because setting LicenseInfo raises PropertyChanged that UI bindings
        // consume.
        _ = Task.Run(async () =>
        {
            var info = await _licenseService.GetCurrentStateAsync();

            App.Services.GetRequiredService<DispatcherQueue>().TryEnqueue(() =>
            {
                LicenseInfo = info;
            });
        });
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // Blank or whitespace input does nothing and shows no error.
        if (string.IsNullOrWhiteSpace(LicenseKeyInput)) return;

        IsActivating = true;
        // Clears any message from a previous attempt before trying again.
        ActivationError = null;

        try
        {
            var result = await _licenseService.ActivateAsync(LicenseKeyInput);
            // Any state other than Active counts as failure; the key stays in the box so it can be
            // corrected.
            if (result.State != LicenseState.Active)
            {
                ActivationError = result.ErrorMessage ?? "Invalid license key.";
            }
            else
            {
                LicenseKeyInput = string.Empty;
            }
        }
        finally
        {
            // Runs even if ActivateAsync throws, so the busy flag never stays set. The exception
            // still leaves the command.
            IsActivating = false;
        }
    }

    [RelayCommand]
    private void Deactivate()
    {
        _licenseService.Deactivate();
    }

    [RelayCommand]
    private async Task CheckNowAsync()
    {
        // The verification result is not read here. LicenseInfo changes only if the service raises
        // StateChanged.
        await _licenseService.VerifyAsync(forceOnline: true);
    }
}
