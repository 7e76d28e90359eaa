/*
 * Log verbosity levels numbered from None at 0 through Fatal, Error, Warning, Info and Debug up to
 * Verbose at 6.
 */
using System;
using System.Diagnostics;
using Serilog;
using Serilog.Events;
using TivaCUpdater.Communication;
using TivaCUpdater.FirmwareBinary;
using TivaCUpdater.Updater;

namespace TivaCUpdater.Logger
{
    // Enum log level
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 3,
        Info = 4,
        Debug = 5,
        Verbose = 6,
    }
}
