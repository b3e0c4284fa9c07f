/*
 * Holds several UI helpers: the fixed list of localized basic colour names, a base panel that
 * stacks a dismissible header, a segmented bar and a multi-select list, a case-insensitive fuzzy
 * scorer, and the tempo flash controller. In the panel, the list's content width and horizontal
 * scroll follow the bar. The animation timer drives the controller on each tick. The controller
 * reads the host's transport and moves one FlashState between None, Upbeat and Downbeat, and it
 * notifies callbacks only when that value changes. Tapped tempos are written to the current song's
 * metronome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Composited;

/// <summary>
/// BasicColorComboBox uses (int)item as an index into this array, so reordering the fifteen names
/// changes which name each BasicColor value shows; the names are localized once, when the static
/// field is initialized.
/// </summary>
internal static class BasicColorLabels
{
    // Standard colour names
    public static string[] ColorNames = new string[] 
    {
        Localizer.Localize(Strings.BasicColorNames_Black),
        Localizer.Localize(Strings.BasicColorNames_White),
        Localizer.Localize(Strings.BasicColorNames_LightGreen),
        Localizer.Localize(Strings.BasicColorNames_Green),
        Localizer.Localize(Strings.BasicColorNames_Emerald),
        Localizer.Localize(Strings.BasicColorNames_Cyan),
        Localizer.Localize(Strings.BasicColorNames_Blue),
        Localizer.Localize(Strings.BasicColorNames_DarkBlue),
        Localizer.Localize(Strings.BasicColorNames_Purple),
        Localizer.Localize(Strings.BasicColorNames_Magenta),
        Localizer.Localize(Strings.BasicColorNames_DarkPink),
        Localizer.Localize(Strings.BasicColorNames_Pink),
        Localizer.Localize(Strings.BasicColorNames_Orange),
        Localizer.Localize(Strings.BasicColorNames_Yellow),
        Localizer.Localize(Strings.BasicColorNames_DarkRed),
    };
}


public abstract class ListPanelBase : LinearLayout, IListPanel
{
    protected readonly ListView list;
    protected readonly SegmentedBar editor;
    private DismissibleNoticeView _header;
    private int _lastExpandHeight;

    public ListPanelBase(SegmentedBar.Segment[] segments)
        : base(Orientation.Vertical)
    {
        Background = GuiTheme.DisabledTextColor;
        Width = -1;
        Height = -1;
        Spacing = 1;

        editor = new SegmentedBar()
        {
            Font = GuiTheme.BoldFont,
        };
        editor.AddSegments(segments);

        InitSubViews = new View[]
        {
            _header = new DismissibleNoticeView(),
            editor,

            list = new ListView()
            {
                Background = GuiTheme.LinkColor,
                Width = -1,
                Height = -1,

                VerticalScrollbarAppearance = GuiTheme.VerticalScrollbar,
                HorizontalScrollbarAppearance = GuiTheme.HorizontalScrollbar,

                MultiSelect = true,
                IsLocalFocusContainer = true,
            },
        };

        (list.ListLayout as VerticalListLayout).ContentWidth = editor.GetTotalWidth();
        // Each time the bar changes, its total width is copied again into the list layout's
        // ContentWidth, so rows keep the bar's width.
        editor.AddChangedHandler(OnSearchBoxSizeChanged);
        list.Scrolled = OnListViewScrolled;
    }

    public ListView GetListView()
    {
        return list;
    }

    public IListProvider GetListProvider()
    {
        return list.Provider;
    }

    public void SetListProvider(IListProvider provider)
    {
        list.Provider = provider;
    }

    public object GetViewState()
    {
        return list.ViewState;
    }

    public void SetViewState(object state)
    {
        list.ViewState = state;
    }

    public DismissibleNoticeView GetHeader()
    {
        return _header;
    }

    public SegmentedBar GetEditor()
    {
        return editor;
    }

    public virtual int RestoreFocusId(Type type)
    {
        return _lastExpandHeight;
    }

    public virtual void SaveFocusId(Type type, int height)
    {
        _lastExpandHeight = height;
    }


    private void OnSearchBoxSizeChanged()
    {
        (list.ListLayout as VerticalListLayout).ContentWidth = editor.GetTotalWidth();
    }

    private void OnListViewScrolled()
    {
        // Moves the bar left by the list's horizontal scroll position, so a scroll of 40 places it
        // at x = -40 and it slides sideways with the list content.
        editor.ContentOffset = new GuiKit.Vector(-list.HorizontalScrollbar.Position, 0);
    }
}

internal static class FuzzyMatcher
{
    /// <summary>
    /// Lowercases both strings and returns the best ScoreAt result over every position where the
    /// pattern's first character occurs. An empty pattern, or a first character that never occurs,
    /// scores 0. For example, "wo" in "hello world" is tried only at index 6, where ScoreAt gives
    /// 9.
    /// </summary>
    public static double Score(string strToSearch, string pattern)
    {
        if (strToSearch == null)
            throw new ArgumentNullException("strToSearch");

        if (pattern == null)
            throw new ArgumentNullException("pattern");

        strToSearch = strToSearch.ToLower();
        pattern = pattern.ToLower();

        if (pattern.Length == 0)
            return 0;

        int curSearchPos = 0;
        double score = 0;
        while (true)
        {
            int i = strToSearch.IndexOf(pattern[0], curSearchPos);
            if (i < 0)
                return score;
            score = Math.Max(ScoreAt(strToSearch, pattern, i), score);
            curSearchPos = i + 1;
        }
    }

    /// <summary>
    /// Scores one greedy left-to-right alignment. It adds 5 if the alignment starts at index 0 and
    /// 5 more if the first match begins a word (at index 0 or after whitespace). Each pattern
    /// character adds 1, plus 1 more when it sits exactly at the cursor. Any character that is not
    /// found returns 0. Example: "ab" in "axb" from 0 gives 5+5+1+1 for a, then 1 for b at index 2,
    /// for 13.
    /// </summary>
    public static double ScoreAt(string strToSearch, string pattern, int i)
    {
        int score = (i==0) ? 5 : 0;
        bool start = true;
        foreach (char c in pattern)
        {
            int nextInd = strToSearch.IndexOf(c, i);
            if (nextInd < 0)
                return 0;

            if (start)
            {
                if (nextInd == 0 || char.IsWhiteSpace(strToSearch[nextInd - 1]))
                {
                    score += 5;
                }
            }

            if (nextInd == i)
            {
                score += 1;
            }

            score++;

            i = nextInd + 1;
            start = false;
        }

        return score;
    }
}


// The tempo flasher
public sealed partial class TempoFlashController : AnimationTimer.IListener, IFlashTempo
{
    [Configurable("enableFlashing")]
    private bool _enableFlashing = true;

    [Configurable("flashTempoWhenStopped")]
    private bool _flashWhenStopped;

    FlashState _displayState = FlashState.None;
    Action _displayStateChanged;
    private TapTempoEstimator _userTapper = new TapTempoEstimator();
    /// <summary>
    /// True while a beat flash is lit during playback; it stops a new flash from starting and is
    /// cleared once 120 ms pass without a beat change.
    /// </summary>
    private bool _flashIdle;
    private bool _beatIndicatorFlash = true;
    private int _lastBeatIndicator = 0;
    private uint _lastBeatIndicatorFlashTime = 0;
    private int _stoppedFlashCount = 0;
    private uint _stoppedFlashTime = 0;


    public TempoFlashController()
    {
        AnimationTimer.Register(this);
    }

    // Flash Enabled flag
    public bool GetFlashingEnabled()
    {
        return _enableFlashing;
    }

    public void SetFlashingEnabled(bool value)
    {
        _enableFlashing = value;
        if (!_enableFlashing)
            SetFlashState(FlashState.None);
    }

    // Flash when stopped
    public bool GetFlashWhenStopped()
    {
        return _flashWhenStopped;
    }

    public void SetFlashWhenStopped(bool value)
    {
        _flashWhenStopped = value;
        SetFlashState(FlashState.None);
    }


    // Record a tap
    public void ApplyTapTempo()
    {
        var ws = HostController.GetInstance().GetCurrentSong();
        if (ws != null)
        {
            _userTapper.RegisterTap(AudioEngine.SystemTimeMS() / 1000.0);
            if (_userTapper.HasEnoughTaps())
            {
                // Rounds to the nearest whole BPM and clamps it to 30..300, so an estimate of
                // 119.6 becomes 120 and 25 becomes 30.
                int tempo = (int)(_userTapper.GetBpm() + 0.5);
                if (tempo < 30)
                    tempo = 30;
                if (tempo > 300)
                    tempo = 300;
                ws.Metronome.Tempo = tempo;
            }
        }

        SetFlashState(FlashState.None);
    }

    // Get the current display state
    public FlashState GetFlashState()
    {
        return _displayState;
    }

    // Update the display state
    public void SetFlashState(FlashState state)
    {
        // A disabled controller always reports None, and callbacks fire only on an actual change,
        // so repeating the same state is silent.
        if (!_enableFlashing)
            state = FlashState.None;

        if (_displayState != state)
        {
            _displayState = state;
            if (_displayStateChanged != null)
                _displayStateChanged();
        }
    }

    // Register an event handler for display state changes
    public void AddStateChanged(Action callback)
    {
        Action prevValue = _displayStateChanged;
        Action oldValue;
        // Lock-free update: builds the combined delegate from a snapshot and retries if another
        // thread replaced the field before the exchange, so a concurrent add or remove is not
        // lost; RemoveStateChanged uses the same loop.
        do
        {
            oldValue = prevValue;
            Action newValue = (Action)Delegate.Combine(oldValue, callback);
            prevValue = System.Threading.Interlocked.CompareExchange(ref _displayStateChanged, newValue, oldValue);
        }
        while (prevValue != oldValue);
    }

    // Remove a display state changed event
    public void RemoveStateChanged(Action callback)
    {
        Action prevValue = _displayStateChanged;
        Action oldValue;
        do
        {
            oldValue = prevValue;
            Action newValue = (Action)Delegate.Remove(oldValue, callback);
            prevValue = System.Threading.Interlocked.CompareExchange(ref _displayStateChanged, newValue, oldValue);
        }
        while (prevValue != oldValue);
    }

    /// <summary>
    /// Runs a free-running flash at the time signature's tempo while stopped. A tempo change or a
    /// missing transport re-arms the cycle, and the armed tick records the start time and shows
    /// None. With a period of 60000/tempo ms, nothing lights during the first period. After that,
    /// Upbeat shows for the first 120 ms of each period. At 120 BPM the period is 500 ms: an
    /// elapsed time of 1050 leaves 50 and lights, while 1200 leaves 200 and does not.
    /// </summary>
    private void ProcessStoppedFlash()
    {
        var transport = HostController.GetInstance().GetAudioEngine().GetTransport();
        if (transport == null)
        {
            SetFlashState(FlashState.None);
            _beatIndicatorFlash = true;
            return;
        }

        int beatIndicator = (int)(transport.GetTimeSignature().tempo);
        if (_lastBeatIndicator != beatIndicator)
        {
            _beatIndicatorFlash = true;
        }

        if (_beatIndicatorFlash)
        {
            _beatIndicatorFlash = false;
            _lastBeatIndicatorFlashTime = AudioEngine.SystemTimeMS();
            _lastBeatIndicator = beatIndicator;
            SetFlashState(FlashState.None);
            return;
        }
        else
        {
            // A tempo of 0 returns here, before it could be used as a divisor.
            if (beatIndicator == 0)
            {
                // Early exit when not moving
                return;
            }

            uint elapsed = AudioEngine.SystemTimeMS() - _lastBeatIndicatorFlashTime;

            if ((long)elapsed / (60000 / beatIndicator) < 1)
            {
                SetFlashState(FlashState.None);
                return;
            }

            long a = (long)elapsed % (60000 / beatIndicator);
            if (a < 120)
            {
                SetFlashState(FlashState.Upbeat);
            }
            else
            {
                SetFlashState(FlashState.None);
            }
        }
    }

    void AnimationTimer.IListener.OnAnimationTimer()
    {
        var transport = HostController.GetInstance().GetAudioEngine().GetTransport();
        if (transport == null || transport.GetTransportState() != Cantabile.Core.TransportState.Playing)
        {
            // Manage stopped flash
            if (_flashWhenStopped)
            {
                ProcessStoppedFlash();
            }
            else
            {
                // With stopped flashing off, this re-arms the cycle, stores beat -1 so that a
                // later playing beat of 0 or more counts as new, and clears any lit flash.
                _beatIndicatorFlash = true;
                _stoppedFlashCount = -1;
                SetFlashState(FlashState.None);
                _flashIdle = false;
            }
            return;
        }

        // Re-arms the stopped cycle, so it starts again from its idle phase after playback ends.
        _beatIndicatorFlash = true;

        NativeResult ti = transport.GetTimeSignature();
        // Example: beats 10, offset 2 and beatsPerBar 3 give (8*3/4.0) = 6.
        int currentBeat = (int)((ti.beats - ti.beatsOffset) * ti.beatsPerBar / 4.0);
        bool tappedRecently = _userTapper.IsWithinTapWindow(AudioEngine.SystemTimeMS() / 1000.0);

        if (_stoppedFlashCount != currentBeat)
        {
            if (!_flashIdle)
            {
                _flashIdle = true;
                // Inside the tap window no state is set, but _flashIdle is still marked, so the
                // 120 ms timeout still runs.
                if (!tappedRecently)
                {
                    if (currentBeat == 0)
                    {
                        SetFlashState(FlashState.Downbeat);
                    }
                    else
                    {
                        SetFlashState(FlashState.Upbeat);
                    }
                }
            }

            _stoppedFlashTime = AudioEngine.SystemTimeMS();
            _stoppedFlashCount = currentBeat;
            return;
        }

        if (AudioEngine.SystemTimeMS() - _stoppedFlashTime > 120)
        {
            if (_flashIdle)
            {
                SetFlashState(FlashState.None);
                _flashIdle = false;
            }
        }
    }
}
