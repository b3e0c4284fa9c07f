/*
 * Models a show note whose text, image, colors and visibility can be stored per scene by an
 * ObjectStateStore and exported as a text section. The store drives the IStateful members.
 * SaveState snapshots the live properties into a NoteState, LoadState and MergeStates copy only
 * the parts named by the flag set, and CreateMissingState supplies a hidden state for scenes with
 * none. Changes are reported through the parent ItemCollection set by SetParent. WriteNoteText
 * emits the note-level settings first, then one bracketed section per group of scenes whose
 * remaining values match. A shared WriteContext lets it skip values an earlier write already set.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Cantabile;
using Cantabile.Racks;
using Cantabile.ShowNotes;

/// <summary>
/// A show note whose text, image, colors and visibility can vary per scene
/// </summary>
public sealed class TextNote : IStatefulObject, IStateful<TextNote.NoteState>
{
    // State flags
    const int StateVisibility = 1;
    const int StateText = 2;
    const int StateImage = 4;
    const int StateColors = 8;

    // Attributes used when grouping states for output
    const int KeyVisibility = 1;
    /// <summary>
    /// Grouping keys form a separate bit mask from the state flags. Text and background color get
    /// their own bits so WriteNoteText can settle each color on its own, even though the single
    /// StateColors flag covers both.
    /// </summary>
    const int KeyText = 2;
    const int KeyImage = 4;
    const int KeyTextColor = 1024;
    const int KeyBackgroundColor = 2048;

    [Configurable("uniqueID")]
    public int UniqueId;

    [Configurable("imageFileRelative")]
    string _imageFileRelative;

    [Configurable("imageScale")]
    float _imageScale;

    [Configurable("stateManager", IsRequired = true)]
    ObjectStateStore<NoteState> _stateManager;

    /// <summary>
    /// Null until SetParent runs. ApplyImageScale and SetModified check for null, while LoadState,
    /// GetDocument and WriteNoteText use it directly and so need a parent.
    /// </summary>
    ItemCollection _parent;

    public TextNote()
    {
        // Runs before any parent is set, so the notification inside ApplyImageScale is skipped
        // here. The 16 and Center defaults match WriteContext's starting values, so a note left at
        // these defaults adds nothing for them to the Settings line.
        ApplyImageScale(1f);
        FontSize = 16f;
        TextAlignment = ShowNoteAlignment.Center;
        _stateManager = new ObjectStateStore<NoteState>(this, 7, 15);
    }

    [Configurable("hidden")]
    public bool Hidden { get; set; }

    [Configurable("backgroundColor")]
    public BasicColor BackgroundColor { get; set; }

    [Configurable("textColor")]
    public BasicColor TextColor { get; set; }

    [Configurable("alignment")]
    public ShowNoteAlignment TextAlignment { get; set; }

    [Configurable("text")]
    public string Text { get; set; }

    [Configurable("fontSize")]
    public float FontSize { get; set; }

    [Configurable("bold")]
    public bool Bold { get; set; }

    [Configurable("fixedPitch")]
    public bool FixedPitch { get; set; }

    [Configurable("imageFile")]
    public string ImageFile { get; set; }

    public float GetImageScale()
    {
        return _imageScale;
    }

    /// <summary>
    /// Once attached, the parent is notified with the current Hidden value as the previous
    /// visibility, since this call leaves visibility unchanged.
    /// </summary>
    public void ApplyImageScale(float scale)
    {
        _imageScale = scale;
        if (GetParent() != null)
        {
            GetParent().NotifyVisibilityChanged(this, Hidden);
        }
    }

    /// <summary>
    /// Counterpart of TryLoadImageFile: stores ImageFile relative to baseFile so it can later be
    /// rebuilt against another base path.
    /// </summary>
    public void SetImageFileRelative(string baseFile)
    {
        _imageFileRelative = PathHelpers.MakeRelativeToFile(baseFile, ImageFile);
    }

    /// <summary>
    /// Rebuilds an absolute path from baseFile and the stored relative path, and adopts it only if
    /// the file exists; otherwise ImageFile keeps its current value.
    /// </summary>
    public void TryLoadImageFile(string baseFile)
    {
        string imageFile = PathHelpers.CombineWithFile(baseFile, _imageFileRelative);
        if (File.Exists(imageFile))
        {
            ImageFile = imageFile;
        }
    }

    string IStateful<NoteState>.ObjectKindName
    {
        get { return "showNote"; }
    }

    /// <summary>
    /// Captures all five per-scene values whatever the flags are. The flags only take effect when
    /// LoadState or MergeStates reads the state back.
    /// </summary>
    NoteState IStateful<NoteState>.SaveState(FlagSet flags)
    {
        return new NoteState()
        {
            Hidden2 = Hidden,
            Text2 = Text,
            ImageFile2 = ImageFile,
            TextColor2 = TextColor,
            BackgroundColor2 = BackgroundColor,
        };
    }

    /// <summary>
    /// A scene with no stored state gets a hidden note, so when visibility is loaded the note is
    /// hidden in such scenes.
    /// </summary>
    NoteState IStateful<NoteState>.CreateMissingState()
    {
        var state = new NoteState();
        state.SavedBehaviour = 1;
        state.Hidden2 = true;
        return state;
    }

    void IStateful<NoteState>.LoadState(NoteState state, FlagSet flags)
    {
        // The old visibility is taken before any flag is applied so the parent learns the previous
        // value. The notification is sent even when nothing changed.
        var oldHidden = Hidden;

        if (flags.Contains(StateVisibility))
        {
            Hidden = state.Hidden2;
        }

        if (flags.Contains(StateText))
        {
            Text = state.Text2;
        }

        if (flags.Contains(StateImage))
        {
            ImageFile = state.ImageFile2;
        }

        // One flag covers both colors, so they are always loaded together.
        if (flags.Contains(StateColors))
        {
            BackgroundColor = state.BackgroundColor2;
            TextColor = state.TextColor2;
        }
        GetParent().NotifyVisibilityChanged(this, oldHidden);
    }

    public ItemCollection GetParent()
    {
        return _parent;
    }

    internal void SetParent(ItemCollection parent)
    {
        _parent = parent;
    }

    /// <summary>
    /// Only the flagged parts of targetState are overwritten with mergeState's values; unflagged
    /// parts keep the target's own.
    /// </summary>
    void IStateful<NoteState>.MergeStates(NoteState targetState, NoteState mergeState, FlagSet flags)
    {
        if (flags.Contains(StateColors))
        {
            targetState.BackgroundColor2 = mergeState.BackgroundColor2;
            targetState.TextColor2 = mergeState.TextColor2;
        }

        if (flags.Contains(StateVisibility))
        {
            targetState.Hidden2 = mergeState.Hidden2;
        }

        if (flags.Contains(StateText))
        {
            targetState.Text2 = mergeState.Text2;
        }

        if (flags.Contains(StateImage))
        {
            targetState.ImageFile2 = mergeState.ImageFile2;
        }
    }

    void IStateful<NoteState>.SetModified(bool modified)
    {
        if (GetParent() != null)
        {
            // Marks the owning document, tagged as coming from the show notes state manager;
            // nothing happens while unattached.
            GetParent().GetOwner().MarkModified(modified, ModifySource.ShowNotesStateManager);
        }
    }

    IEnumerable<IndexedText> IStatefulObject.GetBehaviourSettings()
    {
        // Each label is paired with its state flag, the same bits that LoadState and MergeStates
        // test.
        yield return new IndexedText(StateText, Localizer.Localize(StringTable2.Get(-1952180524)));
        yield return new IndexedText(StateImage, Localizer.Localize(StringTable2.Get(-1952180535)));
        yield return new IndexedText(StateColors, Localizer.Localize(StringTable2.Get(-1952180483)));
        yield return new IndexedText(StateVisibility, Localizer.Localize(StringTable2.Get(-1952141159)));
    }

    public string GetStateTitle()
    {
        return string.Format(StringTable2.Get(-1952180511), UniqueId);
    }

    IStateManager IStatefulObject.GetStateManager()
    {
        return _stateManager;
    }

    string IStatefulObject.GetObjectKindName()
    {
        return Localizer.Localize(StringTable2.Get(-1952113922));
    }

    RackDocument IStatefulObject.GetDocument()
    {
        return GetParent().GetOwner();
    }

    /// <summary>
    /// Writes this note's non-default settings, followed by a section for each group of scenes with the same settings
    /// </summary>
    public void WriteNoteText(StreamWriter writer, WriteContext state)
    {
        writer.WriteLine("[ShowNote]");

        // Collect states
        Dictionary<Scene, NoteState> states = new Dictionary<Scene, NoteState>();

        // Takes each scene's stored state from the owning document. Scenes without a saved state
        // return null, are skipped here, and so play no part in any later check or group.
        foreach (var sp in GetParent().GetOwner().GetStates())
        {
            var savedState = (NoteState)_stateManager.ExportState(sp.GetId());
            if (savedState != null)
            {
                states.Add(sp, savedState);
            }
        }

        // With no saved states, every All() test below is true. Every value is then written once
        // at note level, all keys are cleared and no scene sections follow.
        List<NoteState> lstStates = states.Values.ToList();

        // Every key starts set. Each block below clears the key it settles at note level, and the
        // keys left over decide which values are written per scene group.
        int attributes = KeyVisibility | KeyText | KeyImage | KeyTextColor | KeyBackgroundColor;

        // Hide if needed?
        if (!_stateManager.GetBehaviourFlag(StateVisibility) || lstStates.All(x => x.Hidden2))
        {
            // Visibility is settled at note level when it isn't stored per scene or every saved
            // state is hidden. In that case only the live Hidden value decides whether Hide is
            // written.
            if (Hidden)
            {
                writer.WriteLine("Hide");
            }
            attributes &= ~KeyVisibility;
        }

        // Show filename
        if (!_stateManager.GetBehaviourFlag(StateImage) || lstStates.All(x => x.ImageFile2 == ImageFile))
        {
            // An image shared by every scene is written relative to the document's file path, and
            // only when it is not blank.
            if (!string.IsNullOrWhiteSpace(ImageFile))
            {
                var relativeImageFile = PathHelpers.MakeRelativeToFile(GetParent().GetOwner().GetFilePath(), ImageFile);
                writer.WriteLine($"Image {relativeImageFile}");
            }
            attributes &= ~KeyImage;
        }

        // Image scale
        if (GetImageScale() != 1f)
        {
            // Scale is written only when it differs from 1 and an image is set, either live or in
            // some scene. No per-group scale is written.
            if (ImageFile != null || lstStates.Any(x => !string.IsNullOrEmpty(x.ImageFile2)))
            {
                writer.WriteLine($"ImageScale {GetImageScale()}");
            }
        }

        // Text color
        if (!_stateManager.GetBehaviourFlag(StateColors) || lstStates.All(x => x.TextColor2 == TextColor))
        {
            // A color is written only when it differs from the one the context last recorded, and
            // the context is then updated. A run of notes sharing a color therefore writes it
            // once.
            if (TextColor != state.LastTextColor)
            {
                writer.WriteLine($"TextColor {TextColor}");
                state.LastTextColor = TextColor;
            }
            attributes &= ~KeyTextColor;
        }

        // Background color
        if (!_stateManager.GetBehaviourFlag(StateColors) || lstStates.All(x => x.BackgroundColor2 == BackgroundColor))
        {
            // Same rule as the text color, tracked separately in the context.
            if (BackgroundColor != state.LastBackgroundColor)
            {
                writer.WriteLine($"BackgroundColor {BackgroundColor}");
                state.LastBackgroundColor = BackgroundColor;
            }
            attributes &= ~KeyBackgroundColor;
        }


        // Any general settings
        var settings = new List<string>();

        // Alignment, font size, bold and fixed pitch are never per scene. Each one is listed only
        // when it differs from the context's last value, and is then recorded. For example, a note
        // at 16 and Center written against a fresh WriteContext adds neither.
        if (TextAlignment != state.LastAlignment) 
        {
            settings.Add(TextAlignment.ToString());
            state.LastAlignment = TextAlignment; 
        }

        if (FontSize != state.LastFontSize) 
        {
            // The size is formatted with a format string taken from the string table.
            settings.Add(FontSize.ToString(StringTable2.Get(-1952133310)));
            state.LastFontSize = FontSize; 
        }
        
        if (Bold != state.LastBold) 
        {
            settings.Add(Bold ? "Bold" : "Normal"); 
            state.LastBold = Bold; 
        }

        
        if (FixedPitch != state.LastFixedPitch) 
        {
            settings.Add(FixedPitch ? "FixedPitch" : "NotFixedPitch"); 
            state.LastFixedPitch = FixedPitch; 
        }

        if (settings.Count > 0)
        {
            // Items share one line, joined by a comma and a space. For example, a bold,
            // fixed-pitch note after a fresh context gives Settings Bold, FixedPitch.
            writer.WriteLine($"Settings {string.Join(", ", settings)}");
        }

        // Text
        if (!_stateManager.GetBehaviourFlag(StateText) || lstStates.All(x => x.Text2 == Text))
        {
            // Non-empty text is framed by blank lines.
            if (!string.IsNullOrEmpty(Text))
            {
                writer.WriteLine();
                writer.WriteLine(Text);
                writer.WriteLine();
            }
            attributes &= ~KeyText;
        }

        // Any states remaining?
        var groups = states.GroupBy(x => MakeUniqeStateKeyString(x.Value, attributes));

        // Scenes are grouped by a key built only from the values still set in attributes. An empty
        // key means nothing is left to vary, so those scenes get no section. Each header lists the
        // group's scene names joined by commas.
        foreach (var j in groups.Where(x => x.Key != string.Empty))
        {
            writer.WriteLine($"[{string.Join(",", j.Select(x => x.Key.GetName()))}]");
            

            // Copy first state
            var first = j.First().Value;

            // Visibility
            if ((attributes & KeyVisibility) != 0 && first.Hidden2)
            {
                // A hidden group writes only Hide and a blank line and skips every other value.
                // This matches the key builder, which ignores everything else for hidden states.
                writer.WriteLine("Hide");
                writer.WriteLine();
                continue;
            }

            // Image
            if ((attributes & KeyImage) != 0)
            {
                // Values come from the group's first state, because an equal key means the masked
                // values match across the whole group.
                if (!string.IsNullOrWhiteSpace(first.ImageFile2))
                {
                    string filename = PathHelpers.MakeRelativeToFile(GetParent().GetOwner().GetFilePath(), first.ImageFile2);
                    writer.WriteLine($"Image {filename}");
                }
            }

            // Foreground color
            if ((attributes & KeyTextColor) != 0)
            {
                // Per-group colors use the same context check, so a color written here carries
                // over to the next group and the next note.
                if (first.TextColor2 != state.LastTextColor)
                {
                    writer.WriteLine($"TextColor {first.TextColor2}");
                    state.LastTextColor = first.TextColor2;
                }
            }

            // Background color
            if ((attributes & KeyBackgroundColor) != 0)
            {
                if (first.BackgroundColor2 != state.LastBackgroundColor)
                {
                    writer.WriteLine($"BackgroundColor {first.BackgroundColor2}");
                    state.LastBackgroundColor = first.BackgroundColor2;
                }
            }

            // Text
            if ((attributes & KeyText) != 0)
            {
                if (!string.IsNullOrEmpty(first.Text2))
                {
                    writer.WriteLine();
                    writer.WriteLine(first.Text2);
                    writer.WriteLine();
                }
            }

            // A blank line closes the section.
            writer.WriteLine();
        }
    }

    // Returns a unique string that's suitable as a grouping key for states with the same settings
    private string MakeUniqeStateKeyString(NoteState state, int mask)
    {
        // The key uses masked values only. Each part is prefixed by its own table string, and the
        // image and color parts end with a NUL so that neighbouring values cannot run together.
        // Text comes last and needs no terminator. With a mask of 0, or with only KeyVisibility
        // and a visible state, nothing is appended and the key is empty.
        StringBuilder sb = new StringBuilder();

        if ((mask & KeyVisibility) != 0)
        {
            if (state.Hidden2)
            {
                // Every hidden state gets this same key, whatever its other values, so all hidden
                // scenes fall into one group.
                return StringTable2.Get(-1952180328);    //NOTE: Return immediately the entire state is hidden
            }
        }

        if ((mask & KeyImage) != 0)
        {
            sb.Append(StringTable2.Get(-1952180291));
            if (!string.IsNullOrEmpty(state.ImageFile2))
            {
                sb.Append(state.ImageFile2);
            }
            sb.Append('\0');
        }

        if ((mask & KeyTextColor) != 0)
        {
            sb.Append(StringTable2.Get(-1952180298));
            sb.Append(state.TextColor2.ToString());
            sb.Append('\0');
        }

        if ((mask & KeyBackgroundColor) != 0)
        {
            sb.Append(StringTable2.Get(-1952180310));
            sb.Append(state.BackgroundColor2.ToString());
            sb.Append('\0');
        }

        if ((mask & KeyText) != 0)
        {
            sb.Append(StringTable2.Get(-1952181154));
            sb.Append(state.Text2);
        }

        return sb.ToString();
    }
    
    public sealed class WriteContext
    {
        /// <summary>
        /// Carries the last written values across calls. Sharing one instance lets each note omit
        /// values equal to the previous write. Alignment and font size start at a new TextNote's
        /// defaults; the colors and flags start at their type defaults.
        /// </summary>
        public BasicColor LastTextColor;
        public BasicColor LastBackgroundColor;
        public ShowNoteAlignment LastAlignment;
        public bool LastBold;
        public float LastFontSize;
        public bool LastFixedPitch;

        public WriteContext()
        {
            LastAlignment = ShowNoteAlignment.Center;
            LastFontSize = 16f;
        }
    }

    public sealed class NoteState : BehaviourSettings
    {
        /// <summary>
        /// Per-scene snapshot filled by SaveState. Its fields use the same config names as the
        /// matching TextNote properties.
        /// </summary>
        [Configurable("text")]
        public string Text2;

        [Configurable("imageFile")]
        public string ImageFile2;

        [Configurable("hidden")]
        public bool Hidden2;

        [Configurable("backgroundColor")]
        public BasicColor BackgroundColor2;

        [Configurable("textColor")]
        public BasicColor TextColor2;
    }

    public sealed class EmptyNoteSettings
    {
    }
}
