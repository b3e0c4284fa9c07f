/*
 * Shows a fixed list of caption and value rows describing one SampleRecord in a vertical list
 * view. RebuildList creates an InfoItem per row, each pairing a localized caption with a closure
 * that reads the current record when called, so row text is computed on demand rather than stored.
 * The panel acts as its own IListProvider: it reports zero items while no record is set, and
 * InfoRow views bind to items by index. SetFileInfo reloads the list only when the record switches
 * between null and non-null, and otherwise asks each visible row to re-run its closure. Some rows
 * also read figures from the source model, which must be set before a non-null record is shown.
 */
using System;
using System.Collections.Generic;
using GuiKit.Composited;
using GuiKit;
using System.IO;

sealed class FileInfoPanel : LinearLayout, IListProvider
{
    /// <summary>
    /// Row definitions in display order, built by RebuildList and indexed directly by GetItemView,
    /// so positions must line up with the count GetItemCount reports.
    /// </summary>
    List<InfoItem> items = new List<InfoItem>();
    /// <summary>
    /// Record being displayed; while it is null the list reports no rows, and every value closure
    /// assumes it is non-null when called.
    /// </summary>
    SamplingProfiler.SampleRecord fileInfo;
    ListView listView;
    /// <summary>
    /// Supplies the start timestamp, frequency and processor count used by the Bars / Beats and
    /// Lyric Display Position rows.
    /// </summary>
    IItemSource sourceModel;

    public FileInfoPanel() : base(Orientation.Vertical)
    {
        base.AutomationGroup = true;
        base.AutomationId = "midi.file.listview";
        base.Background = Color.Red;

        base.Height = -1;
        base.Height = 220;
        base.MinHeight = 20;
        base.MaxHeight = 400;

        base.InitSubViews = new View[] {
            (listView = new ListView() {
                Background = GuiTheme.ButtonFaceColor,
                Width = -1,
                Height = -1,
                VerticalScrollbarAppearance = GuiTheme.VerticalScrollbar,
                HorizontalScrollbarAppearance = GuiTheme.HorizontalScrollbar,
                MultiSelect = true
            })
        };


        // Provider is set before RebuildList so its ReloadData call queries this panel; the fixed
        // row height of 22 matches what GetItemHeight returns.
        listView.Provider = this;
        ((VerticalListLayout)listView.ListLayout).FixedItemHeight = 22;
        RebuildList();
    }

    /// <summary>
    /// Converts a byte count to megabytes using the standard "F" fixed-point format; e.g. 3,145,728
    /// bytes is 3.0 before formatting, followed by the localized " MB" suffix. Zero gives an empty
    /// string so an unset size shows blank.
    /// </summary>
    private string SizeToString(ulong size)
    {
        if (size == 0)
            return "";
        else
            return (size / (1024 * 1024.0)).ToString("F") + Localizer.Localize(" MB");
    }

    /// <summary>
    /// Clears and recreates all rows, then reloads the view. Because each row holds a delegate
    /// rather than a value, later record changes are picked up by calling the delegates again,
    /// without rebuilding.
    /// </summary>
    void RebuildList()
    {
        items.Clear();
        items.Add(new InfoItem(Localizer.Localize("Name"), GetName));
        items.Add(new InfoItem(Localizer.Localize("Display Name"), () =>
        {
            // Blank or whitespace-only detail text shows as an empty cell.
            if (String.IsNullOrWhiteSpace(fileInfo.detail))
                return "";
            return fileInfo.detail;
        }));
        items.Add(new InfoItem(Localizer.Localize("Bars / Beats"), GetBarsBeats));
        items.Add(new InfoItem(Localizer.Localize("Duration"), GetDuration));
        items.Add(new InfoItem(Localizer.Localize("Bars"), GetBars));
        items.Add(new InfoItem(Localizer.Localize("Peak Size"), GetPeakSize));
        items.Add(new InfoItem(Localizer.Localize("Current Size"), GetCurrentSize));
        items.Add(new InfoItem(Localizer.Localize("Has Tempo Map"), GetTempoChangeCount));
        items.Add(new InfoItem(Localizer.Localize("Beats per Minute"), GetBeatsPerMinute));
        items.Add(new InfoItem(Localizer.Localize("Time Signature"), () =>
        {
            return String.Format("{0}/{1}", fileInfo.memoryBefore,
                fileInfo.memoryAfter);
        }));
        items.Add(new InfoItem(Localizer.Localize("Lyric Display Position"), GetLyricDisplayPosition));
        items.Add(new InfoItem(Localizer.Localize("Lyric Count"), () =>
        {
            // A zero threadId is treated as no value, as in several other rows.
            if (fileInfo.threadId == 0)
                return "";
            else
                return fileInfo.threadId.ToString() + Localizer.Localize(" lyrics");
        }));
        items.Add(new InfoItem(Localizer.Localize("Marker Count"), () =>
        {
            // The "N0" format adds group separators and no decimals, e.g. 12345 shows as "12,345"
            // in an English culture.
            if (fileInfo.processId == 0)
                return "";
            else
                return fileInfo.processId.ToString("N0") + Localizer.Localize(" markers");
        }));
        items.Add(new InfoItem(Localizer.Localize("Song Length"), GetSongLength));

        listView.ReloadData();
    }

    public IItemSource GetSourceModel()
    {
        return sourceModel;
    }

    public void SetSourceModel(IItemSource value)
    {
        sourceModel = value;
    }

    public SamplingProfiler.SampleRecord GetFileInfo()
    {
        return fileInfo;
    }

    public void SetFileInfo(SamplingProfiler.SampleRecord value)
    {
        // A reload is needed only when the record changes between null and non-null, since only
        // then does GetItemCount change between 0 and items.Count.
        bool needsReload = (fileInfo == null) != (value == null);
        this.fileInfo = value;

        if (needsReload)
        {
            // ReloadData recreates the rows through GetItemView, which binds and evaluates each
            // value.
            listView.ReloadData();
        }
        else if (fileInfo != null)
        {
            // List is already built, can just bind properties
            foreach (var r in listView.GetActiveViews())
                ((InfoRow)r.View).Refresh();
        }
    }

    #region IListProvider members

    void GuiKit.Composited.IListProvider.SetList(ListView l)
    {
        // We will call ListView.ReloadData when the selected file changes
    }

    /// <summary>
    /// Returning 0 while no record is set keeps the list from calling value closures that
    /// dereference fileInfo.
    /// </summary>
    int GuiKit.Composited.IListProvider.GetItemCount()
    {
        if (fileInfo == null)
            return 0;
        else
            return items.Count;
    }

    bool GuiKit.Composited.IListProvider.IsHeaderItem(int i)
    {
        return false;
    }

    GuiKit.Composited.View GuiKit.Composited.IListProvider.GetItemView(int i)
    {
        // A recycled row is reused when one is available; Bind overwrites its previous item and
        // text.
        var li = listView.GetReusableView<InfoRow>();
        if (li == null)
            li = new InfoRow();
        li.Bind(items[i]);
        return li;
    }

    double GuiKit.Composited.IListProvider.GetItemHeight(int i)
    {
        // Must agree with the FixedItemHeight set on the layout in the constructor.
        return 22;
    }

    void GuiKit.Composited.IListProvider.OnItemClicked(int i, GuiKit.PointerKind clickedBy)
    {
    }
    #endregion

    string GetName()
    {
        // The name is shown only when threadId is nonzero; then the label's file name without
        // directory or extension is used, e.g. a label of C:\x\song.mid shows song, and a blank
        // label shows the localized Untitled.
        if (fileInfo.threadId != 0)
        {
            if (!String.IsNullOrWhiteSpace(this.fileInfo.label))
                return Path.GetFileNameWithoutExtension(this.fileInfo.label);
            else
                return Localizer.Localize("Untitled");
        }
        return "";
    }
    string GetBarsBeats()
    {
        if (fileInfo.threadId == 0)
            return "";
        // Multiplies MaxTicks by the source model's start timestamp and processId, divides by
        // frequency times threadId, then scales by 100; e.g. MaxTicks 2, timestamp 1000 and
        // processId 3 over frequency 1000 and threadId 6 gives 1.0, displayed as 100.0.
        double tempoValue = (double)fileInfo.MaxTicks * (double)GetSourceModel().GetStartTimestamp() * fileInfo.processId / (GetSourceModel().GetFrequency() * fileInfo.threadId);
        return String.Format("{0:F1}", tempoValue * 100);
    }
    string GetDuration()
    {
        if (fileInfo.threadId == 0)
            return "";
        else
            return String.Format("{0:F1}", fileInfo.stackSnapshot.GetHitPercent());
    }
    string GetBars()
    {
        if (fileInfo.threadId == 0)
            return "";
        else
            return String.Format("{0:F1}", fileInfo.stackSnapshot.GetMissPercent());
    }
    private string GetPeakSize()
    {
        // Both size rows go through SizeToString, so a zero key shows blank.
        return SizeToString(fileInfo.startState.HighKey);
    }
    private string GetCurrentSize()
    {
        return SizeToString(fileInfo.startState.LowKey);
    }
    private string GetTempoChangeCount()
    {
        if (fileInfo.durationStamp == 0)
            return "";
        else
            return fileInfo.durationStamp.ToString();
    }
    private string GetBeatsPerMinute()
    {
        return String.Format("{0}/{1}", fileInfo.gcAfter,
                   fileInfo.gcBefore);
    }
    private string GetLyricDisplayPosition()
    {
        // Shows maxDepth as a whole-number percentage of the processor count, e.g. maxDepth 3 with
        // 4 processors gives "75%"; a zero in either value leaves the cell blank and avoids
        // dividing by zero.
        if (GetSourceModel().GetProcessorCount() == 0 ||
            fileInfo.maxDepth == 0)
            return "";
        else
            return String.Format("{0:F0}%", fileInfo.maxDepth *
                100.0 / GetSourceModel().GetProcessorCount());
    }
    private string GetSongLength()
    {
        // A nonzero sessionId reads as Fixed and zero as Variable, both only when threadId is
        // nonzero.
        if (fileInfo.threadId != 0)
        {
            if (fileInfo.sessionId != 0)
                return Localizer.Localize("Fixed");
            else
                return Localizer.Localize("Variable");
        }
        return "";
    }

    /// <summary>
    /// List row with a fixed-width caption and a stretching value label; it keeps the bound
    /// InfoItem so Refresh can re-run the same value closure without rebinding.
    /// </summary>
    private sealed class InfoRow : ListViewRow
    {
        InfoItem item;
        Label txtCaption, txtValue;

        public InfoRow()
        {
            // Hover and highlighted states both draw the selected-row gradient.
            base.Background = new SelectDrawable(
            new StyleSelector<IDrawable>.Option(ControlState.HoverRow, ControlState.HoverRow, GuiTheme.SelectedRowGradient),
            new StyleSelector<IDrawable>.Option(ControlState.HighlightedRow, ControlState.HighlightedRow, GuiTheme.SelectedRowGradient));

            base.SubViews.Add(new LinearLayout(Orientation.Horizontal)
            {
                Gravity = Gravity.Top,
                InitSubViews = new View[] {
                    (txtCaption = new Label() {
                        Text = string.Empty,
                        Font = GuiTheme.DefaultFont,
                        Width = 150,
                        Height = -2,
                        Multiline = false,
                        TextColor = new SelectColor(GuiTheme.SuccessColor, null, GuiTheme.BackdropColor, null, null),
                        MarginLeft = 5
                    }),
                    (txtValue = new Label(null) {
                        Width = -1,
                        Gravity = Gravity.Vertical,
                        MarginRight = 5,
                        Font = GuiTheme.DefaultFont,
                        Multiline = false,
                        TextColor = GuiTheme.SuccessColor,
                        Background = new NineSliceImage("strip/back-black-alpha", new EdgeInsets(5), 1)
                    })
                }
            });
        }

        public void Bind(InfoItem li)
        {
            this.item = li;
            this.txtCaption.Text = li.Label;
            // The value is computed at bind time, so fileInfo must already be non-null when the
            // list creates rows.
            this.txtValue.Text = li.ValueFunc();
        }

        public void Refresh()
        {
            this.txtValue.Text = this.item.ValueFunc();
        }
    }

    /// <summary>
    /// Pairs a caption fixed when the list is built with a closure evaluated on every bind or
    /// refresh.
    /// </summary>
    private sealed class InfoItem
    {
        public string Label;
        public Func<string> ValueFunc;

        public InfoItem(string label, Func<string> valueFunc)
        {
            this.Label = label;
            this.ValueFunc = valueFunc;
        }
    }
}
