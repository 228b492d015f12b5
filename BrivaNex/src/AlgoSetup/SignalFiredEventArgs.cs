/*
 * Carries the log entry for one fired signal to event handlers.
 */
using System;
using BrivaNex.SignalAlerts.Services;

namespace BrivaNex.AlgoSetup;

public class SignalFiredEventArgs : EventArgs
{
    public SignalLogEntry Entry { get; set; }
}
