/*
 * Derives a machine fingerprint from three sources: the processor ID and baseboard serial read
 * through WMI, and the Windows MachineGuid read from the registry. The values are joined and
 * hashed with SHA-256, and the hex result is cached on the instance. ValidateFingerprint compares
 * a stored value against a freshly computed one.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using PrinterAgent.Core.Services;

namespace PrinterAgent.Infrastructure.Platform
{
    public class HardwareIdService : IHardwareIdService
    {
        private string? _cachedFingerprint;

        public string? GenerateFingerprint()
        {
            // Only a successful result is cached, so a null result is computed again on the next
            // call.
            if (_cachedFingerprint != null)
                return _cachedFingerprint;

            try
            {
                var cpuId = GetProcessorId();
                var boardSerial = GetBoardSerialNumber();
                var machineGuid = GetMachineGuid();

                var identifiers = new[] { cpuId, boardSerial, machineGuid };
                
                // Need at least 2 components
                var validCount = identifiers.Where(s => !string.IsNullOrEmpty(s)).ToList().Count;
                // If only one of the three sources can be read, the method returns null rather
                // than a weaker fingerprint.
                if (validCount < 2)
                {
                    return null;
                }

                // Missing sources keep their slot, so position matters: with no board serial the
                // input is "<cpu>|UNKNOWN|<guid>". The result is 64 uppercase hex characters.
                var combined = string.Join("|", identifiers.Select(c => c ?? "UNKNOWN"));
                
                byte[] bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(combined));
                _cachedFingerprint = Convert.ToHexString(bytes);
                
                return _cachedFingerprint;
            }
            catch
            {
                return null;
            }
        }

        public bool ValidateFingerprint(string storedFingerprint)
        {
            var current = GenerateFingerprint();
            if (current == null)
                return false;

            // The comparison ignores case, so a lowercase copy of the hex string still matches.
            return string.Equals(current, storedFingerprint, StringComparison.OrdinalIgnoreCase);
        }

        private string? GetProcessorId()
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                // Returns the first processor's value; on machines with several processors the
                // others are ignored.
                foreach (System.Management.ManagementBaseObject obj in searcher.Get())
                    return obj["ProcessorId"]?.ToString();
            }
            catch { }
            return null;
        }

        private string? GetBoardSerialNumber()
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                foreach (System.Management.ManagementBaseObject obj in searcher.Get())
                    return obj["SerialNumber"]?.ToString();
            }
            catch { }
            return null;
        }

        private string? GetMachineGuid()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid")?.ToString();
            }
            catch { }
            return null;
        }
    }
}
