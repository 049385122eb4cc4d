/*
 * Event arguments for ILicenseService.StateChanged, carrying the new license state; NewState is
 * get-only and fixed at construction.
 */
using System;
using PrinterAgent.Core.Enums;

namespace PrinterAgent.Core.Services;

public class LicenseStateChangedEventArgs : EventArgs
{
    public LicenseState NewState { get; }

    public LicenseStateChangedEventArgs(LicenseState newState)
    {
        NewState = newState;
    }
}
