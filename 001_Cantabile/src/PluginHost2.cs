/*
 * Runs scripts in a helper session opened from a platform-specific XML file. The session stays
 * open between runs and is reopened when the module platform changes. Each Run sends the script,
 * reads one reply and deserializes it into a ScanResult. A failure in a reused session closes it
 * and repeats the run through a recursive call.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

internal sealed class PluginHost2 : IDisposable {
    private DriverSession helper;
    private ToolKind lastKind;

    public PluginHost2() {
    }

    public void Reset() {
        if (helper != null)
            helper.Close();

        helper = null;
        lastKind = ToolKind.None;
    }

    public ScanResult Run(string script) {
        string pathPart = NativeSession.GetPathPart(script);

        ToolKind mode = AudioEngine.GetModulePlatform(pathPart);
        if (mode == ToolKind.None)
            throw new InvalidOperationException(StringTable2.cca(-1952137285));

        // The session restarts when the platform differs from the last one, or when the path
        // contains "pandas" in any case and the script has no '>'.
        bool restart = mode != lastKind;
        if (pathPart.ToLower().Contains("pandas") && !script.Contains('>'))
            restart = true;

        if (restart) {
            if (helper != null)
                helper.Close();
            // Clearing lastKind lets the reopen below record the new platform.
            lastKind = ToolKind.None;
        }

        bool reset = false;
        if (helper == null || !helper.IsOpen()) {
            if (helper == null)
                helper = new DriverSession();

            string assemblyFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            string fname = Path.Combine(assemblyFolder, string.Format("Plugins/Script_{0}.xml", mode == ToolKind.X64 ? "qXScript" : "Enginescript"));
            lastKind = mode;
            helper.Open(fname);
            // The first reply after opening is read and discarded before any script is sent.
            helper.ReadResult();
            reset = true;
        }
        
        ScanResult result;
        try {
            helper.AttachWithSuffix(script);
            string data = helper.ReadResult();
            result = Serializer.ReadFromString<ScanResult>(data, SerializeOptions.None);
        } catch(Exception ex) {
            helper.Close();
            // A failure right after opening is rethrown; a failure in a reused session is logged,
            // and the run repeats with the session closed.
            if (reset)
                throw;

            DebugLog.Info(ex.Message);
            DebugLog.Info("Freetype error, so retrying");
            result = Run(script);
        }

        return result;
    }

    public void Dispose() {
        Reset();
    }
}
