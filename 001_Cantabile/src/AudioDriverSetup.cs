/*
 * Describes a composite audio driver: a name, input and output delays, and a list of sub-driver
 * entries. BuildSession creates a MultiControllerBinding and applies the delays to it. It then
 * wraps each enabled sub-driver in an AudioSession inside an AudioEngineSettings item and adds
 * that item to the binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile.Core;

public sealed class AudioDriverSetup
{
    public AudioDriverSetup()
    {
        // The list starts empty, so BuildSession can enumerate it on a freshly created object
        // without a null check.
        SubDrivers = new List<AudioDriverSetup.SubDriverEntry>();
    }

    // Create a Driver that can be run
    public AudioSession BuildSession(AudioEngine engine)
    {
        // Create the driver
        var driver = new MultiControllerBinding(engine, Name, Name);

        // Apply delay settings
        driver.SetStart(InputDelay);
        driver.SetEnd(OutputDelay);

        // Disabled entries stay in the list but produce no item.
        foreach (var entry in SubDrivers.Where(x => x.Enabled))
        {
            try
            {
                // Each enabled entry gets its own settings item and session, using that entry's
                // delays and fast SRC quality.
                var settings = new AudioEngineSettings();
                settings.SetSource(new AudioSession(engine, entry.Driver));
                settings.SetInputGain(entry.InputDelay);
                settings.SetOutputGain(entry.OutputDelay);
                settings.SetQuality(SrcQuality.Fast);
                driver.GetItems().AddItem(settings);
            }
            catch (Exception x)
            {
                // A sub-driver that throws is only logged, and the loop goes on, so the binding is
                // returned with whatever items succeeded, possibly none.
                DebugLog.Write(LogLevel.Warning, "Failed to open sub-driver '{0}' of '{1}': {2}", new object[] { entry.Driver.GetDisplayName(), Name, x.Message });
            }
        }

        // Done           
        return driver;
    }


    [Configurable("name")]
    public string Name {get; set;}

	[Configurable("inputDelay")]
	public double InputDelay
	{
		get;
		set;
	}

	[Configurable("outputDelay")]
	public double OutputDelay
	{
		get;
		set;
	}

    [Configurable("subDriver")]
    public sealed class SubDriverEntry
    {
        public SubDriverEntry()
        {
        }
        public SubDriverEntry(AudioDevice driver)
        {
            Driver = driver;
            // A new entry starts disabled with zero delays, so it has no effect until it is
            // enabled.
            Enabled = false;
            InputDelay = 0;
            OutputDelay = 0;
        }

        // Match to a sub-driver
        public bool UsesDriver(AudioDevice device)
        {
            // Driver must be set before this is called, because the comparison is delegated to it.
            return Driver.IsSameDevice(device);
        }

        [Configurable("audioDriver")]
        public AudioDevice Driver { get; set; }

        [Configurable("enabled")]
        public bool Enabled { get; set; }

        [Configurable("inputDelay")]
        public double InputDelay { get; set; }

        [Configurable("outputDelay")]
        public double OutputDelay { get; set; }

    }

    [Configurable("subDrivers")]
    public List<SubDriverEntry> SubDrivers;
}
