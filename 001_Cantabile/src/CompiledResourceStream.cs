/*
 * File source over a folder that builds a requested file from a source file beside it before
 * opening it. FileExists also answers true when only one of two source-file variants exists.
 * OpenFileStream runs Compile whenever either variant is present, then opens the plain name from
 * the folder. Compile starts an external tool, collects its output and throws when the tool exits
 * with a non-zero code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

internal sealed class CompiledResourceStream : FolderFileSource
{
    public CompiledResourceStream(string folder) : base(folder)
    {
    }

    public override bool FileExists(string name)
    {
        return base.FileExists(name) || base.FileExists(name + StringTable2.cca(-1952126898)) || base.FileExists(name + StringTable2.cca(-1952126909));
    }

    public override Stream OpenFileStream(string name)
    {
        // This compiles on every open while a source file is present, not only when the built file
        // is missing.
        if (base.FileExists(name + StringTable2.cca(-1952126898)) || base.FileExists(name + StringTable2.cca(-1952126909)))
            Compile(name);
        return base.OpenFileStream(name);
    }

    void Compile(string name)
    {
        var output = new StringBuilder();
        var process = new Process();
        string source;
        // The first variant is passed as it is. The second gets an extra argument prefix and is
        // used only when the first is absent.
        if (FileExists(name + StringTable2.cca(-1952126898)))
            source = QuoteArgument(Path.Combine(GetFolderPath(), name + StringTable2.cca(-1952126898)));
        else
            source = StringTable2.cca(-1952126857) + QuoteArgument(Path.Combine(GetFolderPath(), name + StringTable2.cca(-1952126909)));

        try
        {
            process.StartInfo.FileName = StringTable2.cca(-1952126880);
            process.StartInfo.WorkingDirectory = GetFolderPath();
            process.StartInfo.Arguments = StringTable2.cca(-1952126954) + source;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.EnableRaisingEvents = false;
            // Both streams append into one buffer, so the logged text interleaves them in arrival
            // order.
            process.OutputDataReceived += (sender, e) => output.AppendLine(e.Data);
            process.ErrorDataReceived += (sender, e) => output.AppendLine(e.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The asynchronous reads start after Start and before the wait, so neither redirected
            // pipe can fill up and stall the tool.
            process.WaitForExit();

            string text = output.ToString();
            if (process.ExitCode != 0)
            {
                DebugLog.Info(string.Format(StringTable2.cca(-1952126968), source, process.ExitCode, text));
                throw new InvalidOperationException(StringTable2.cca(-1952126944) + source + StringTable2.cca(-1952126774));
            }

            DebugLog.Error(StringTable2.cca(-1952126742) + source + StringTable2.cca(-1952126822) + text);
        }
        finally
        {
            process.Close();
        }
    }

    static string QuoteArgument(string value)
    {
        return "\"" + value + "\"";
    }
}
