/*
 * Defines generating a machine fingerprint string and validating a stored one.
 */
namespace PrinterAgent.Core.Services;

public interface IHardwareIdService
{
    string GenerateFingerprint();
    bool ValidateFingerprint(string storedFingerprint);
}
