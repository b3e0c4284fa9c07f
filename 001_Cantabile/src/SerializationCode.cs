/*
 * Holds three separate pieces of UI and configuration code. BoundLabel renders a binding template
 * from the audio engine into its text, stays subscribed for updates only while it is visible, and
 * raises text-changed and key-press callbacks. FileSystemHelpers wrap directory and file queries
 * so that any exception yields an empty result or false. MidiSplitFilterItem stores a split
 * filter's settings, reports each change through SetValueAndNotify, and builds its display title.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using GuiKit;
using GuiKit.Composited;

public sealed class BoundLabel : Label
{
    /// <summary>
    /// The raw template text; parsedTemplate holds its parsed form and must stay in step, since
    /// subscriptions and rendering use the parsed object.
    /// </summary>
    private string template;
    private object parsedTemplate;
    private BindingTemplate binding;
    /// <summary>
    /// True while subscribed to binding; it follows IsSuperVisible as last seen by
    /// OnSuperVisibilityChanged.
    /// </summary>
    private bool isSubscribed;
    private Action textChanged;
    public Action<Key> KeyPressed;
    public BoundLabel(string text = null)
    {
        binding = HostController.GetInstance().GetAudioEngine().GetBindingTemplate();
        // The template field starts null, so SetText(null) returns at once and parsedTemplate
        // stays null until a non-null text is set.
        SetText(text);
    }
    public string GetText()
    {
        return (template);
    }
    public void SetText(string value)
    {
        if (template == value)
        {
            return;
        }
        template = value;
        if (isSubscribed)
        {
            // Unsubscribing must happen before parsing because it needs the old parsed object;
            // subscribing after parsing moves the update callback to the new template.
            binding.Unsubscribe(parsedTemplate, null);
        }
        parsedTemplate = binding.Parse(value);
        if (isSubscribed)
        {
            binding.Subscribe(parsedTemplate, new Action(UpdateText));
        }
        // Renders at once, so Text reflects the new template even while hidden and unsubscribed.
        UpdateText();
    }
    private void UpdateText()
    {
        Text = binding.Render(parsedTemplate, null);
    }
    protected override void OnTextChanged()
    {
        base.OnTextChanged();
        if (textChanged != null)
        {
            textChanged();
        }
    }
    public void AddTextChanged(Action value)
    {
        // Lock-free add: combine onto the value read, then store only if the field still holds
        // that value. If another thread changed it meanwhile, CompareExchange returns the newer
        // delegate and the loop retries with it.
        var original = Volatile.Read(ref textChanged);
        while (true)
        {
            var oldval = original;
            var newval = (Action)System.Delegate.Combine(oldval, value);

            original = Interlocked.CompareExchange(ref textChanged, newval, oldval);
            if ((object)original == oldval)
                break;
        }
    }
    public void RemoveTextChanged(Action value)
    {
        var original = Volatile.Read(ref textChanged);
        while (true)
        {
            var oldval = original;
            var newval = (Action)System.Delegate.Remove(oldval, value);

            original = Interlocked.CompareExchange(ref textChanged, newval, oldval);
            if ((object)original == oldval)
                break;
        }
    }
    protected override void OnSuperVisibilityChanged()
    {
        base.OnSuperVisibilityChanged();
        bool visible = IsSuperVisible;
        // Acts only on a real change of visibility, so repeated notifications never subscribe
        // twice.
        if (visible == isSubscribed)
        {
            return;
        }
        if (visible)
        {
            binding.Subscribe(parsedTemplate, new Action(UpdateText));
            // Renders right away because changes made while hidden produced no update callbacks.
            UpdateText();
        }
        else
        {
            binding.Unsubscribe(parsedTemplate, null);
        }
        isSubscribed = visible;
    }
    protected override void OnPointerEvent(PointerEvent pointerEvent, int button, Vector position)
    {
        base.OnPointerEvent(pointerEvent, button, position);
        if (TakesFocus)
        {
            if (pointerEvent == PointerEvent.Down || pointerEvent == PointerEvent.DoubleClick)
            {
                this.TakeFocus();
            }
        }
    }
    public override void OnFocusPresenceChanged()
    {
        // Only direct focus highlights the label; any other presence clears the background.
        if (FocusPresence == Presence.Direct)
        {
            Background = GuiTheme.HighlightDrawable;
            return;
        }
        Background = null;
    }
    protected override void OnKeyEvent(Key key)
    {
        base.OnKeyEvent(key);
        // Only Press events reach KeyPressed; other key event kinds go to the base handler alone.
        if (KeyPressed != null && key.EventKind == KeyEventKind.Press)
        {
            KeyPressed(key);
        }
    }
}

internal static class FileSystemHelpers
{
    public static IEnumerable<string> EnumerateSubdirectories(string path, string searchPattern)
    {
        try
        {
            // ToList runs the lazy enumeration inside the try, so errors raised while iterating
            // are caught here and not at the caller.
            return System.IO.Directory.EnumerateDirectories(path, searchPattern).ToList();
        }
        catch
        {
            return Enumerable.Empty<string>();
        }
    }
    public static IEnumerable<string> EnumerateFilesSafe(string path, string searchPattern)
    {
        try
        {
            return System.IO.Directory.EnumerateFiles(path, searchPattern).ToList();
        }
        catch
        {
            return Enumerable.Empty<string>();
        }
    }
    public static IEnumerable<string> EnumerateFilesSafe(string path, string searchPattern, System.IO.SearchOption searchOption)
    {
        try
        {
            return System.IO.Directory.EnumerateFiles(path, searchPattern, searchOption).ToList();
        }
        catch
        {
            return Enumerable.Empty<string>();
        }
    }
    public static bool FileExistsSafe(string path)
    {
        try
        {
            return System.IO.File.Exists(path);
        }
        catch
        {
            return false;
        }
    }
    public static string SanitizeFileName(string name)
    {
        var sb = new StringBuilder();
        foreach (char ch in name)
        {
            switch (ch)
            {
                case '"':
                case '*':
                case '/':
                case ':':
                case '<':
                case '>':
                case '?':
                case '\\':
                case '|':
                    continue;
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }
}

internal sealed class MidiSplitFilterItem : MidiFilterItem
{
    /// <summary>
    /// Bit mask of channels shown in the title; 65535 in the constructor sets the low 16 bits.
    /// </summary>
    private uint channelMask;
    private int splitPoint;
    private int lowerChannel;
    private int upperChannel;
    private int upperTranspose;
    private int lowerTranspose;
    private bool notesOnly;
    public MidiSplitFilterItem() : base(Cantabile.Core.MidiFilterItemType.Split)
    {
        ChannelMask = 65535u;
        SplitPoint = 60;
        UpperChannel = 1;
        LowerChannel = 0;
        UpperTranspose = 0;
        LowerTranspose = 0;
        NotesOnly = false;
    }
    [Configurable("channelMask")]
    public uint ChannelMask
    {
        get
        {
            return (channelMask);
        }
        set
        {
            // The field is assigned first, and its new value is passed with a numeric id to
            // SetValueAndNotify.
            SetValueAndNotify(3, channelMask = value);
        }
    }
    [Configurable("splitPoint")]
    public int SplitPoint
    {
        get
        {
            return (splitPoint);
        }
        set
        {
            SetValueAndNotify(34, splitPoint = value);
        }
    }
    [Configurable("lowerChannel")]
    public int LowerChannel
    {
        get
        {
            return (lowerChannel);
        }
        set
        {
            SetValueAndNotify(35, lowerChannel = value);
        }
    }
    [Configurable("upperChannel")]
    public int UpperChannel
    {
        get
        {
            return (upperChannel);
        }
        set
        {
            SetValueAndNotify(36, upperChannel = value);
        }
    }
    [Configurable("upperTranspose")]
    public int UpperTranspose
    {
        get
        {
            return (upperTranspose);
        }
        set
        {
            SetValueAndNotify(37, upperTranspose = value);
        }
    }
    [Configurable("lowerTranspose")]
    public int LowerTranspose
    {
        get
        {
            return (lowerTranspose);
        }
        set
        {
            SetValueAndNotify(38, lowerTranspose = value);
        }
    }
    [Configurable("notesOnly")]
    public bool NotesOnly
    {
        get
        {
            return (notesOnly);
        }
        set
        {
            SetValueAndNotify(39, notesOnly = value);
        }
    }
    public override string GetTitle()
    {
        {
            // A zero mask has its own title. Otherwise channels print 1-based, e.g. lowerChannel 0
            // prints "1", and a negative channel prints a fixed localized string.
            if (channelMask == 0u)
            {
                return Localizer.Localize(StringTable2.Get(-1952103921));
            }
            return string.Format(Localizer.Localize(StringTable2.Get(-1952103896)), new object[]
            {
                MidiFilterItem.FormatByteValue(channelMask),
                NoteNameFormatter.FormatNoteName(splitPoint),
                lowerChannel < 0 ? Localizer.Localize(StringTable2.Get(-1952103699)) : (lowerChannel + 1).ToString(),
                upperChannel < 0 ? Localizer.Localize(StringTable2.Get(-1952103699)) : (upperChannel + 1).ToString()
            });
        }
    }
}
