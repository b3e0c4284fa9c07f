/*
 * Extends a rack document with song-level parts: a selection manager holding the metronome, an
 * optional metronome sync when the edition allows it, on-screen keyboard state and a collection of
 * show notes. Added objects that are view models are registered with the selection manager, and
 * unregistered after removal. Lifecycle overrides attach the metronome and selection manager once
 * routes resolve, detach them after state loads, and switch state hooks on rack hosts on when
 * initialized and off when deactivating. After activation, every rack file reachable through
 * nested racks that is not yet loaded gets loaded, then the undo history is reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GuiKit;
using GuiKit.Composited;

public sealed class SongProject : RackDocument
{
    SelectionManager selectionManager;
    MetronomeModule metronome;
    MetronomeSync metronomeSync;
    [Configurable("onscreenKeyboardState", IsRequired = true)]
    OnscreenKeyboardState keyboardState;
    bool locked;
    [Configurable("showNotes", IsRequired = true)]
    ItemCollection showNotes;

    public SongProject()
    {
        this.selectionManager = new SelectionManager(this);
        // The registrations and fallback are made between BeginBatch and EndBatch, so the
        // metronome, its fallback role and the optional sync are set up together.
        this.selectionManager.BeginBatch();
        this.metronome = new MetronomeModule(this);
        this.selectionManager.Register(this.metronome);
        this.selectionManager.SetFallback(this.metronome);
        if (AppInfo.HasEdition(FeatureFlag.MetronomeSync))
        {
            this.metronomeSync = new MetronomeSync(this);
            this.selectionManager.Register(this.metronomeSync);
        }
        this.selectionManager.EndBatch();
        this.keyboardState = new OnscreenKeyboardState(this);
        this.showNotes = new ItemCollection(this);
        // Show note edits go through the document's undo manager.
        this.showNotes.SetCommandQueue(this.GetUndoManager());
        this.GetMidiAssignments().SetSelectedIndex(0);
    }

    /// <summary>
    /// Extra bindings are the metronome, the keyboard state, then each show note in collection
    /// order; the metronome sync is not among them.
    /// </summary>
    internal override IEnumerable<IStatefulObject> GetExtraBindings()
    {
        yield return this.metronome;
        yield return this.keyboardState;

        foreach (TextNote note in this.showNotes)
            yield return note;
    }

    public SelectionManager GetSessionController()
    {
        return this.selectionManager;
    }

    [Configurable("metronome", IsRequired = true)]
    public MetronomeModule Metronome
    {
        get { return this.metronome;  }            
        // Assigning the property always throws, so the metronome created in the constructor is the
        // only instance it ever returns.
        set { throw new InvalidOperationException(); }
    }


    public MetronomeSync GetExtension()
    {
        return this.metronomeSync;
    }

    /// <summary>
    /// Order is the metronome, then the sync if present, then the document's objects that are view
    /// models in list order.
    /// </summary>
    public IEnumerable<IViewModel> EnumerateTracks()
    {
        yield return this.metronome;

        if (this.metronomeSync != null)
            yield return this.metronomeSync;

        foreach (var ch in this.GetObjects().OfType<IViewModel>())
            yield return ch;
    }

    public OnscreenKeyboardState GetOnscreenKeyboardState()
    {
        return this.keyboardState;
    }

    internal override void OnObjectAdded(int index, RoutableObject obj)
    {
        var viewModel = obj as IViewModel;
        if (viewModel != null)
        {
            this.selectionManager.Register(viewModel);
        }
        // Registration happens before the base handler runs, whereas removal unregisters only
        // after the base handler.
        base.OnObjectAdded(index, obj);
    }

    internal override void OnObjectDisposing(int index, RoutableObject obj)
    {
        base.OnObjectDisposing(index, obj);
    }

    internal override void OnObjectRemoved(int index, RoutableObject obj)
    {
        base.OnObjectRemoved(index, obj);
        var viewModel = obj as IViewModel;
        if (viewModel != null)
        {
            this.selectionManager.Unregister(viewModel);
        }
    }

    internal override void OnRoutesResolving()
    {
        base.OnRoutesResolving();
    }

    internal override void OnRoutesResolved()
    {
        base.OnRoutesResolved();
        this.selectionManager.Attach();
        this.metronome.Attach();
        if (this.metronomeSync != null)
        {
            this.metronomeSync.LoadSettings();
        }
    }

    internal override void OnStateSaving()
    {
        base.OnStateSaving();
        // Both the activation context and its audio core may be null, in which case nothing is
        // committed.
        if (this.GetActivationContext() != null && this.GetActivationContext().GetAudioCore() != null)
        {
            this.GetActivationContext().GetAudioCore().Commit();
        }
    }

    internal override void OnStateLoaded()
    {
        base.OnStateLoaded();
        if (this.metronomeSync != null)
        {
            this.metronomeSync.SaveSettings();
        }
        this.metronome.Detach();
        this.selectionManager.Detach();
    }

    public string GetCurrentIndexText()
    {
        if (this.GetCurrentState() == null)
            return "";
        else
            return (this.GetStates().IndexOf(this.GetCurrentState()) + 1).ToString();
    }

    public string GetCountText()
    {
        return this.GetStates().Count.ToString();
    }

    public bool IsLocked()
    {
        return this.locked;
    }

    public override void OnInitialized()
    {
        // Locked is set before hooks are registered and the base runs, and stays set until
        // OnUnloaded clears it.
        this.locked = true;
        foreach (var host in this.GetObjects().OfType<RackHost2>())
        {
            host.RegisterStateHooks(true);
        }
        base.OnInitialized();
    }

    public override void OnActivated()
    {
        base.OnActivated();
    }

    public override void OnDeactivated()
    {
        // With a change batch pending, OnReset runs between two flushes of the audio engine's
        // dispatcher.
        if (this.GetChangeBatch() != null)
        {
            HostController.GetInstance().GetAudioEngine().GetDispatcher().Flush();
            this.OnReset();
            HostController.GetInstance().GetAudioEngine().GetDispatcher().Flush();
        }
        foreach (var host in this.GetObjects().OfType<RackHost2>())
        {
            host.RegisterStateHooks(false);
        }
        base.OnDeactivated();
    }

    public override void OnUnloaded()
    {
        this.locked = false;
        base.OnUnloaded();
    }

    /// <summary>
    /// Walks embedded rack hosts depth first, adding each RackFile once; a file already listed is
    /// not descended into again, so racks that embed each other end the recursion. E.g. a song
    /// embedding A, where A embeds B and B embeds A, yields [A, B].
    /// </summary>
    static void CollectRackFiles(RackDocument document, List<string> files)
    {
        if (document == null)
        {
            return;
        }
        foreach (RackHost2 host in document.GetEmbeddedObjects())
        {
            if (!files.Contains(host.RackFile))
            {
                files.Add(host.RackFile);
                SongProject.CollectRackFiles(host.GetLoadedRack(), files);
            }
        }
    }

    protected override void OnActivationCompleted()
    {
        base.OnActivationCompleted();
        List<string> list = new List<string>();
        SongProject.CollectRackFiles(this, list);
        // Files for which FindRackByFile already finds a rack are skipped, so only unloaded racks
        // are loaded.
        foreach (string name in from o in list.Where(IsRackNotLoaded)
                                select o)
        {
            this.LoadRackFile(name);
        }
        // The undo reset comes after the rack loads, so anything recorded while loading is
        // discarded.
        this.GetUndoManager().Reset();
        this.CommitModified();
    }

    protected override void OnLoadingCleared()
    {
        base.OnLoadingCleared();
        // Overrides stay enabled from loading-cleared until OnLoadCompleted turns them off.
        this.selectionManager.SetOverrideEnabled(true);
    }

    protected override void OnLoadCompleted()
    {
        base.OnLoadCompleted();
        this.selectionManager.SetOverrideEnabled(false);
    }

    public void ProcessLinkedItems()
    {
        // Only hosts with a loaded rack are visited, and each rack saves only if it reports being
        // modified.
        var toSave = this.GetObjects().OfType<RackHost2>().Where(o => o.GetLoadedRack() != null);
        foreach (var o in toSave)
        {
            o.GetLoadedRack().SaveIfModified();
        }
    }

    public override void NotifyRename(string name)
    {
        base.NotifyRename(name);
        // Show notes follow the rename: titles are set on NotifyRename and labels on
        // NotifyRenamed.
        this.showNotes.SetAllTitles(name);
    }

    public override void NotifyRenamed(string name)
    {
        base.NotifyRenamed(name);
        this.showNotes.SetAllLabels(name);
    }

    public ItemCollection GetShowNotes()
    {
        return this.showNotes;
    }

    /// <summary>
    /// The metronome's transport is rewound first, as the base rewinds the media players.
    /// </summary>
    public override void RefreshStates()
    {
        ((IViewModel)this.Metronome).GetTransport().Rewind();
        base.RefreshStates();
    }

    bool IsRackNotLoaded(string file)
    {
        return this.FindRackByFile(file) == null;
    }
}
