/// <summary>
/// Level of a log line, most severe first; passed to the native log as its number.
/// </summary>
public enum LogLevel
{
    Error,
    Warning,
    Notice,
    Info,
    Verbose,
    Debug,
}
