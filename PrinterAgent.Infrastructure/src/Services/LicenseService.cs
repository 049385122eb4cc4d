/*
 * Keeps the licence as fields of the stored config and turns them into a LicenseInfo and a state
 * on every request. StateChanged is raised whenever that state differs from the last one.
 * Activation and verification post the key with this machine's fingerprint: an accepted answer is
 * copied into the config, and a refusal is handled differently by each call. ComputeState checks
 * for the wrong hardware, then expiry and grace, then active, then a trial, and otherwise gives
 * unlicensed. IsFeatureEnabled combines that state with the feature map the server sent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PrinterAgent.Core.Enums;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Services;

namespace PrinterAgent.Infrastructure.Services
{
    /// <summary>
    /// The state is computed from the stored config alone; only ActivateAsync, VerifyAsync and
    /// Deactivate talk to the server. Nothing but an accepted server answer stores a licence.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        private const int GraceDays = 7;
        /// <summary>
        /// This is measured from LastLicenseCheck, which only Store sets, so only an accepted
        /// answer restarts the 24-hour window.
        /// </summary>
        private static readonly TimeSpan VerifyInterval = TimeSpan.FromHours(24);

        private readonly IApiClient _apiClient;
        private readonly IConfigService _configService;
        private readonly IHardwareIdService _hardwareIdService;
        private readonly ILogger<LicenseService> _logger;
        /// <summary>
        /// The holder's name is not stored in the config, so it is known only after a server
        /// answer in this run.
        /// </summary>
        private string? _holderName;

        /// <summary>
        /// Starts as Unknown and changes only through SetState, that is, on the first ComputeState
        /// or on a revocation.
        /// </summary>
        public LicenseState CurrentState { get; private set; } = LicenseState.Unknown;
        public event EventHandler<LicenseStateChangedEventArgs>? StateChanged;

        public LicenseService(IApiClient apiClient, IConfigService configService, IHardwareIdService hardwareIdService, ILogger<LicenseService> logger)
        {
            _apiClient = apiClient;
            _configService = configService;
            _hardwareIdService = hardwareIdService;
            _logger = logger;
        }

        /// <summary>
        /// This makes no server call but can still raise StateChanged through ComputeState.
        /// </summary>
        public Task<LicenseInfo> GetCurrentStateAsync() => Task.FromResult(ComputeState());

        public async Task<LicenseInfo> ActivateAsync(string licenseKey)
        {
            // The fingerprint is freshly generated and stored together with the key only if the
            // server accepts it.
            var fingerprint = _hardwareIdService.GenerateFingerprint();
            var response = await _apiClient.PostAsync<LicenseAnswer>("licenses/activate", new { licenseKey, machineFingerprint = fingerprint });
            // A refused answer may still fill Data from its error body, so Success decides.
            if (!response.Success || response.Data == null)
            {
                _logger.LogWarning("License activation failed: {Error}", response.Error);
                // On failure the config is not touched, so an earlier licence stays stored. This
                // Invalid result also never reaches SetState, so CurrentState keeps its previous
                // value.
                return new LicenseInfo { State = LicenseState.Invalid, LicenseKey = licenseKey, ErrorMessage = response.Error ?? "Activation failed." };
            }

            // The key and fingerprint are set before Store, so its single Save writes them
            // together with the answer.
            var config = _configService.Load();
            config.LicenseKey = licenseKey;
            config.MachineFingerprint = fingerprint;
            Store(config, response.Data);
            _logger.LogInformation("License activated.");
            return ComputeState();
        }

        public async Task<LicenseInfo> VerifyAsync(bool forceOnline = false)
        {
            var config = _configService.Load();
            // Without a key there is no server call, and the state comes from the trial fields.
            // With a key, a check made 10 hours ago and no forceOnline also returns the cached
            // state.
            if (string.IsNullOrEmpty(config.LicenseKey) ||
                (!forceOnline && config.LastLicenseCheck.HasValue && DateTime.UtcNow - config.LastLicenseCheck.Value < VerifyInterval))
            {
                return ComputeState();
            }

            // The fingerprint sent is regenerated now, not the stored one.
            var response = await _apiClient.PostAsync<LicenseAnswer>("licenses/verify", new { licenseKey = config.LicenseKey, machineFingerprint = _hardwareIdService.GenerateFingerprint() });
            if (response.Success && response.Data != null)
            {
                Store(config, response.Data);
                return ComputeState();
            }

            // A 4xx answer is the server refusing the licence; anything else (no answer, 5xx)
            // leaves the stored licence as it is.
            if (response.StatusCode >= 400 && response.StatusCode < 500)
            {
                _logger.LogWarning("License revoked by the server: {Error}", response.Error);
                // The key is copied first because ClearLicense sets it to null, and the returned
                // info still names it.
                var key = config.LicenseKey;
                ClearLicense(config);
                // Revoked is set directly, because ComputeState on the cleared config would give a
                // trial or unlicensed state. The next ComputeState replaces Revoked and raises
                // StateChanged again.
                SetState(LicenseState.Revoked);
                return new LicenseInfo { State = LicenseState.Revoked, LicenseKey = key, ErrorMessage = response.Error };
            }

            // LastLicenseCheck is not updated here, so the next VerifyAsync call tries the server
            // again.
            return ComputeState();
        }

        public void Deactivate()
        {
            var config = _configService.Load();
            var key = config.LicenseKey;
            var fingerprint = config.MachineFingerprint;
            // The local licence is cleared first, whatever the server later answers.
            ClearLicense(config);
            if (!string.IsNullOrEmpty(key))
            {
                // The server is told, but its answer is not awaited.
                _ = _apiClient.PostAsync<object>("licenses/deactivate", new { licenseKey = key, machineFingerprint = fingerprint });
            }
            // The result is discarded. The call is made so that SetState raises StateChanged for
            // the cleared config.
            ComputeState();
        }

        public bool IsFeatureEnabled(string featureName)
        {
            var info = ComputeState();
            // A feature that is missing from the map counts as disabled. For example, Features
            // {"x": true} with an Expired state gives false.
            return info.State is LicenseState.Active or LicenseState.GracePeriod &&
                   info.Features.TryGetValue(featureName, out var enabled) && enabled;
        }

        private LicenseInfo ComputeState()
        {
            var config = _configService.Load();
            var now = DateTime.UtcNow;
            var info = new LicenseInfo
            {
                LicenseKey = config.LicenseKey,
                Tier = config.CachedLicenseTier,
                ExpiresAt = config.CachedLicenseExpiry,
                LastVerified = config.LastLicenseCheck,
                LicenseId = config.LicenseId,
                Duration = config.LicenseDuration,
                ActivatedAt = config.LicenseActivatedAt,
                MachineFingerprint = config.MachineFingerprint,
                HolderName = _holderName,
                Features = config.Features
            };

            if (!string.IsNullOrEmpty(config.LicenseKey))
            {
                // The hardware check runs only when a fingerprint is stored, and a mismatch takes
                // priority over any expiry.
                if (!string.IsNullOrEmpty(config.MachineFingerprint) && !_hardwareIdService.ValidateFingerprint(config.MachineFingerprint))
                {
                    info.State = LicenseState.InvalidHardware;
                }
                else if (config.CachedLicenseExpiry.HasValue && config.CachedLicenseExpiry.Value <= now)
                {
                    // After the expiry the licence keeps working for GraceDays; a part day left
                    // counts as a whole one.
                    var graceEnd = config.CachedLicenseExpiry.Value.AddDays(GraceDays);
                    if (graceEnd > now)
                    {
                        info.State = LicenseState.GracePeriod;
                        // For example, a licence that expired 2.5 days ago has 4.5 days of grace
                        // left, and Math.Ceiling makes that 5.
                        info.GraceDaysRemaining = (int)Math.Ceiling((graceEnd - now).TotalDays);
                    }
                    else
                    {
                        info.State = LicenseState.Expired;
                    }
                }
                else
                {
                    // A licence with no stored expiry counts as Active.
                    info.State = LicenseState.Active;
                }
            }
            else if (config.TrialStartDate.HasValue && config.TrialDays.HasValue)
            {
                // The trial applies only when no key is stored, and its end replaces the ExpiresAt
                // set above. An end exactly equal to now gives TrialExpired.
                info.ExpiresAt = config.TrialStartDate.Value.AddDays(config.TrialDays.Value);
                info.State = info.ExpiresAt > now ? LicenseState.Trial : LicenseState.TrialExpired;
            }
            else
            {
                info.State = LicenseState.Unlicensed;
            }

            // Every computation passes through SetState, so reading the state can raise
            // StateChanged.
            SetState(info.State);
            return info;
        }

        private void Store(AppConfig config, LicenseAnswer answer)
        {
            // Every cached field is overwritten, including with nulls from the answer.
            config.CachedLicenseTier = answer.Tier;
            config.CachedLicenseExpiry = answer.ExpiresAt;
            config.LicenseId = answer.LicenseId;
            config.LicenseDuration = answer.Duration;
            config.LicenseActivatedAt = answer.ActivatedAt;
            // A missing Features map becomes an empty one, so IsFeatureEnabled never sees null.
            config.Features = answer.Features ?? new Dictionary<string, bool>();
            // The check time is this machine's UTC clock, not a time from the server.
            config.LastLicenseCheck = DateTime.UtcNow;
            _holderName = answer.HolderName;
            _configService.Save(config);
        }

        private void ClearLicense(AppConfig config)
        {
            // The trial fields are left as they are, so after clearing, ComputeState may show the
            // trial again.
            config.LicenseKey = null;
            config.MachineFingerprint = null;
            config.CachedLicenseTier = null;
            config.CachedLicenseExpiry = null;
            config.LicenseId = null;
            config.LicenseDuration = null;
            config.LicenseActivatedAt = null;
            config.LastLicenseCheck = null;
            config.Features = new Dictionary<string, bool>();
            _holderName = null;
            _configService.Save(config);
        }

        private void SetState(LicenseState state)
        {
            if (CurrentState == state)
                return;

            CurrentState = state;
            // The event is raised synchronously on the calling thread, which may be the background
            // worker's.
            StateChanged?.Invoke(this, new LicenseStateChangedEventArgs(state));
        }

        /// <summary>
        /// The server's answer to licenses/activate and licenses/verify.
        /// </summary>
        private sealed class LicenseAnswer
        {
            public string? Tier { get; set; }
            public DateTime? ExpiresAt { get; set; }
            public string? LicenseId { get; set; }
            public string? Duration { get; set; }
            public DateTime? ActivatedAt { get; set; }
            public string? HolderName { get; set; }
            public Dictionary<string, bool>? Features { get; set; }
        }
    }
}
