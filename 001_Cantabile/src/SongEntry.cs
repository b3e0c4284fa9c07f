/*
 * One set-list entry for a song file. It stores the file path and banked program number as
 * configuration and resolves a saved relative path against the owner's loading path. It also holds
 * a song document acquired from the host's document store. Its ready flag follows the document's
 * modified flag and is reported to the owning set list whenever it changes.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class SongEntry : ColoredItemBase
{
    private SongProject document;
    private bool ready;
    [Configurable("songFile")]
    private string songFile;
    private string pendingRelativeFile;
    [Configurable("bankedProgramNumber")]
    private int bankedProgramNumber;

    public SongEntry()
    {
    }

    internal override void OnReset()
    {
        // A relative path from configuration is applied only if the combined file exists;
        // otherwise the absolute songFile value is kept. The pending value is cleared either way.
        if (!string.IsNullOrEmpty(this.pendingRelativeFile))
        {
            var fullPath = PathHelpers.CombineWithFile(this.GetOwner().GetLoadingPath(), this.pendingRelativeFile);
            if (System.IO.File.Exists(fullPath))
            {
                this.SetSongFile(fullPath);
            }
        }

        this.pendingRelativeFile = null;
    }

    public SongProject GetDocument()
    {
        return this.document;
    }

    internal override void ApplyConfig(IChainListener listener)
    {
        // The document is acquired for the current path and this entry subscribes to its modified
        // event. ReloadDocument calls this with a null listener.
        this.document = HostController.GetInstance().GetDocumentStore().AcquireItem<SongProject>(this.GetSongFile(), listener);
        this.document.AddModifiedHandler(this.OnModifiedChanged);
        this.SetReady(this.document.IsModifiedFlag());
    }

    public bool IsReady()
    {
        return this.ready;
    }

    public void SetReady(bool value)
    {
        // The owner is notified only on an actual change, so repeating the same value raises no
        // update.
        if (this.ready != value)
        {
            this.ready = value;
            if (this.GetOwner() != null)
            {
                this.GetOwner().RaiseSongUpdated(this);
            }
        }
    }

    private void OnModifiedChanged()
    {
        this.SetReady(this.document.IsModifiedFlag());
    }

    internal override void OnCreated()
    {
        // This detaches from the document and clears the ready flag without calling ReleaseItem.
        if (this.document != null)
        {
            this.document.RemoveModifiedHandler(this.OnModifiedChanged);
            this.document = null;
            this.SetReady(false);
        }
    }

    internal override void OnLoaded()
    {
        if (this.document != null)
        {
            this.document.RemoveModifiedHandler(this.OnModifiedChanged);

            // Unlike OnCreated, this path also hands the document back to the store before
            // dropping the reference.
            HostController.GetInstance().GetDocumentStore().ReleaseItem(this.document, null);

            this.document = null;
            this.SetReady(false);
        }
    }

    private void ReloadDocument()
    {
        // The new document is acquired before the previous one is released.
        var previous = this.document;
        this.document = null;
        this.ApplyConfig(null);
        if (previous != null)
        {
            HostController.GetInstance().GetDocumentStore().ReleaseItem(previous, null);
        }

        this.SetReady(this.document != null && this.document.IsModifiedFlag());
    }

    public string GetSongName()
    {
        return System.IO.Path.GetFileNameWithoutExtension(this.songFile);
    }

    public string GetSongFile()
    {
        return this.songFile;
    }

    public void SetSongFile(string value)
    {
        // A changed path reloads the document only while the owner is preloading. In other cases
        // the next ApplyConfig picks up the new path.
        if (this.songFile != value)
        {
            this.songFile = value;
            if (this.GetOwner() != null && this.GetOwner().IsPreloading())
            {
                this.ReloadDocument();
            }
        }
    }

    /// <summary>
    /// When saving, the path is written relative to the owner's loading path if one exists. When
    /// loading, the value is only parked in pendingRelativeFile until OnReset resolves it.
    /// </summary>
    [Configurable("songFileRelative")]
    private string SongFileRelative
    {
        get
        {
            if (this.GetOwner() == null || string.IsNullOrEmpty(this.GetOwner().GetLoadingPath()))
            {
                return this.GetSongFile();
            }
            else
            {
                return PathHelpers.MakeRelativeToFile(this.GetOwner().GetLoadingPath(), this.GetSongFile());
            }
        }

        set
        {
            this.pendingRelativeFile = value;
        }
    }

    public int GetBankedProgramNumber()
    {
        return this.bankedProgramNumber;
    }

    public void SetBankedProgramNumber(int value)
    {
        this.bankedProgramNumber = value;
    }

    /// <summary>
    /// This is a write-only hidden setting. A value stored under programNumber is normalized into
    /// bankedProgramNumber, and the property has no getter.
    /// </summary>
    [Configurable("programNumber", IsHidden = true)]
    private int OldProgramNumber
    {
        set
        {
            this.bankedProgramNumber = ProgramNumberConverter.NormalizeBankValue(value);
        }
    }
}
