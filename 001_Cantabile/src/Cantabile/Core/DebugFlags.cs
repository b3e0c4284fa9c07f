using System;

namespace Cantabile.Core
{
    /// <summary>
    /// A flags set: combine the switches with |. Every value uses its own bit.
    /// </summary>
    [Flags]
	public enum DebugFlags
	{
		None						= 0x00000000,
		LogVerbose                  = 0x00000001,           // Include assert failures and function boundaries
        LogToFile                   = 0x00000002,           // Write log to a file
        LogAppendFile               = 0x00000004,           // Append to log file instead of clearing each time
        LogFileWriteThrough         = 0x00000008,           // Flush the writer for every write to the log file
        LogToConsole                = 0x00000010,           // Write log output to a console window

        GenerateCrashDump           = 0x00000020,           // Write detailed crash dump for unhandled managed exceptions
        IncludeDataSegmentsInCrashDump  = 0x00000040,       // Include the contents of the data sections in the crash dump

        DisableSSE                  = 0x00000080,           // Disable SSE instruction set
        /// <summary>
        /// Setting this bit does not set the DisableSSE bit. Only the comment above ties the two
        /// together.
        /// </summary>
        DisableSSE2                 = 0x00000100,           // Disable SSE2 instruction set (also causes SSE to be disabled)

        LogVstTimeInfo              = 0x00000200,           // Writes information about VST time info requests into the log
        LogVstMidiEvents            = 0x00000400,           // Writes a trace of incoming and outgoing VST midi events from Cantabile

        LogMidiInEvents             = 0x00000800,           // Traces decoded midi inputs
        LogMidiOutEvents            = 0x00001000,           // Traces all midi output events as received at the driver level

        DisableCleanShutdownCheck   = 0x00002000,           // Don't check whether the last shutdown was clean or not

        DisableAudioEngineTimeouts  = 0x00004000,           // Audio engine shuts down after N seconds of continuous audio processing.  This disables.

        DisableDpiAware             = 0x00008000,           // Indicates not DPI aware

        IgnoreAsioResetRequests      = 0x00010000,          // Some ASIO drivers request reset due to sample rate and/or buffer size changes that Cantabile doesn't care about, this flag ignores such requests

        AbortOnManagedException     = 0x00020000,           // If a managed code exception occurs in Cantabie and isn't otherwise handled, the process will forceably terminate

        /// <summary>
        /// This flag and LogBindings have no comment. Their names are all that describes them.
        /// </summary>
        LogMidiDeviceManager        = 0x00040000,

        LogBindings                 = 0x00080000,

        /// <summary>
        /// The same as LogToFile | GenerateCrashDump (0x02 | 0x20 = 0x22). It is written as
        /// literals, so changing either flag's value does not change Default.
        /// </summary>
        Default = 0x00000002 | 0x00000020,

        // Some useful combos
        PerformanceWarnings = LogBindings | LogMidiDeviceManager | LogMidiOutEvents | LogMidiInEvents | LogVstMidiEvents | LogVstTimeInfo | LogToConsole | LogVerbose,
    }
}
