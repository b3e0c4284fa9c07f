/*
 * Describes one entry of an AutoRecorder library by name, pinned flag, length and timestamp; each
 * property is tied to a key by its Configurable attribute and can only be set internally. The file
 * lookups combine the library's Location with the entry name and an extension, returning the path
 * only when that file exists.
 */
using System;
using System.IO;
using GuiKit;
using GuiKit.Composited;

public sealed class SampleEntry
{
    AutoRecorder library;
    string name;
    bool pinned;
    float length;
    System.DateTime timeStamp;

    public SampleEntry()
    {
    }

    public AutoRecorder GetLibrary()
    {
        return this.library;
    }

    internal void SetLibrary(AutoRecorder library)
    {
        this.library = library;
    }

    [Configurable("name")]
    public string Name
    {
        get { return this.name; }

        internal set { this.name = value; }
    }

    public string FindAudioFile()
    {
        // For example, an entry named take1 looks for take1.mid in the library folder; null means
        // no such file exists.
        string value = Path.Combine(GetLibrary().Location, Name + ".mid");
        if (File.Exists(value))
        {
			return value;
        }
		return null;
    }

    public string FindAnyAudioFile()
    {
        // The .ant file is preferred; the .ant.clean name is tried only when it is absent, and
        // null means neither exists.
        string text = Path.Combine(GetLibrary().Location, this.Name + ".ant");
        if (File.Exists(text))
        {
            return text;
        }
        text = Path.Combine(GetLibrary().Location, this.Name + ".ant.clean");
        if (File.Exists(text))
        {
            return text;
        }

        return null;
    }

    [Configurable("pinned")]
    public bool Pinned
    {
        get { return this.pinned; }
        
        internal set { this.pinned = value; }
    }
    
    [Configurable("length")]
    public float Length
    {
        get { return this.length; }
        
        internal set { this.length = value; }
    }

    [Configurable("timestamp")]
    public System.DateTime TimeStamp
    {
        get { return this.timeStamp; }
                    
        internal set { this.timeStamp = value; }
    }
}
