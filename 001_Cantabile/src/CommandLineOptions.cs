/*
 * Turns command-line arguments into option values that the rest of the program reads through the
 * public getters, while the private setters leave ApplyArgument as the only place that changes
 * them. ApplyArguments feeds each argument to ApplyArgument in order, so a later option overrides
 * an earlier one. Arguments that start with a slash or dash are named options. Any other argument
 * is taken as a file path and sorted by its extension. Bad input is reported by throwing
 * InvalidOperationException rather than by a false return.
 */
using System;
using System.Collections.Generic;
using System.IO;

public sealed class CommandLineOptions
{
    public static CommandLineOptions Current;

    string _prefix;
    bool _loopback;
    bool _exclusive;
    bool _debug;
    string _config_file;
    string _label;
    string _script_file;
    string _content_file;
    bool _verbose;
    bool _quiet;
    bool _use_64bit;
    bool _watch;

    public string GetPrefix()
    {
        return _prefix;
    }

    void SetPrefix(string value)
    {
        _prefix = value;
    }

    public bool GetLoopback()
    {
        return _loopback;
    }

    void SetLoopback(bool value)
    {
        _loopback = value;
    }

    public bool GetExclusive()
    {
        return _exclusive;
    }

    void SetExclusive(bool value)
    {
        _exclusive = value;
    }

    public bool GetDebug()
    {
        return _debug;
    }

    void SetDebug(bool value)
    {
        _debug = value;
    }

    public string GetConfigFile()
    {
        return _config_file;
    }

    void SetConfigFile(string value)
    {
        _config_file = value;
    }

    public string GetLabel()
    {
        return _label;
    }

    void SetLabel(string value)
    {
        _label = value;
    }

    public string GetScriptFile()
    {
        return _script_file;
    }

    void SetScriptFile(string value)
    {
        _script_file = value;
    }

    public string GetContentFile()
    {
        return _content_file;
    }

    void SetContentFile(string value)
    {
        _content_file = value;
    }

    public bool GetVerbose()
    {
        return _verbose;
    }

    void SetVerbose(bool value)
    {
        _verbose = value;
    }

    public bool GetQuiet()
    {
        return _quiet;
    }

    void SetQuiet(bool value)
    {
        _quiet = value;
    }

    public bool GetUse64Bit()
    {
        return _use_64bit;
    }

    void SetUse64Bit(bool value)
    {
        _use_64bit = value;
    }

    public bool GetWatch()
    {
        return _watch;
    }

    void SetWatch(bool value)
    {
        _watch = value;
    }

    /// <summary>
    /// A null sequence counts as success with nothing applied. Processing stops at the first
    /// argument that fails, and an exception from ApplyArgument leaves the earlier arguments
    /// already applied.
    /// </summary>
    public bool ApplyArguments(IEnumerable<string> args)
    {
        if (args == null)
            return true;

        foreach (var a in args)
        {
            if (!ApplyArgument(a))
                return false;
        }

        return true;
    }

    public bool ApplyArgument(string arg)
    {
        // Null entries are skipped, so a sequence with gaps still succeeds.
        if (arg == null)
            return true;

        if (arg.StartsWith("/") || arg.StartsWith("-"))
        {
            // Strips one leading slash or dash, or two dashes. For example, "--watch" and "-watch"
            // both become "watch".
            var p = arg.Substring(arg.StartsWith("--") ? 2 : 1);

            string param = null;
            // Only the first colon splits the option. For example, "-label:a:b" gives the name
            // "label" and the parameter "a:b". With no colon the parameter stays null, so a bare
            // "/prefix" sets the prefix to null.
            var colon = p.IndexOf(':');
            if (colon >= 0)
            {
                param = p.Substring(colon + 1);
                p = p.Substring(0, colon);
            }

            // Option names match case-insensitively, so "/Verbose" works, but parameter values
            // keep their case. A bare "-" leaves an empty name and falls through to the
            // unknown-option error.
            switch (p.ToLower())
            {
                case "prefix":
                    SetPrefix(param);
                    break;

                // The loopback, shared and debug switches all set the exclusive flag, so order
                // matters. For example, "/debug /shared" ends with exclusive false.
                case "loopback":
                    SetLoopback(true);
                    SetExclusive(true);
                    break;

                case "shared":
                    SetLoopback(true);
                    SetExclusive(false);
                    break;

                case "debug":
                    SetDebug(true);
                    SetExclusive(true);
                    break;

                case "label":
                    SetLabel(param);
                    break;

                case "verbose":
                    SetVerbose(true);
                    break;

                case "quiet":
                    SetQuiet(true);
                    break;

                case "is-64bit":
                    // On a 32-bit operating system this switch is accepted but changes nothing.
                    if (Environment.Is64BitOperatingSystem)
                        SetUse64Bit(true);
                    break;

                case "watch":
                    SetWatch(true);
                    break;

                default:
                    throw new InvalidOperationException(string.Format("Unknown option: {0}", arg));
            }
        }
        else
        {
            // The extension is lowercased before comparison, so "A.JSON" counts as a configuration
            // file. A path with no extension yields an empty string and ends at the
            // unrecognized-argument error below.
            var ext = Path.GetExtension(arg).ToLower();
            if (ext == ".json" || ext == ".config")
            {
                // Each file kind may be given at most once. A second ".json" or ".config" path
                // throws even if it is identical to the first.
                if (GetConfigFile() == null)
                {
                    SetConfigFile(arg);
                    return true;
                }
                throw new InvalidOperationException(Localizer.Localize("Configuration file already specified"));
            }

            if (ext == ".js")
            {
                if (GetScriptFile() == null)
                {
                    SetScriptFile(arg);
                    return true;
                }
                throw new InvalidOperationException("Script file already specified");
            }

            if (ext == ".html")
            {
                if (GetContentFile() == null)
                {
                    SetContentFile(arg);
                    return true;
                }
                throw new InvalidOperationException("Content file already specified");
            }

            throw new InvalidOperationException(string.Format(Localizer.Localize("Unrecognized argument: {0}"), arg));
        }

        return true;
    }
}
