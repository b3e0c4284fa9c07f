/*
 * A single shared dialog edits one MIDI route at a time, and each Apply method copies one
 * control's value into the route. Opening a route loads its values into the controls, subscribes
 * to its change, name and closed events, and snapshots it as JSON. OK keeps the edits, while
 * closing hands a restore of the snapshot to the host's RunSuspended. Two flags stop feedback:
 * loading makes actions wrapped by Guarded do nothing while controls are filled, and applying
 * stops the route's change event from reloading controls mid-edit. Incoming note-on messages can
 * fill whichever key range or transpose field last had focus.
 */
using Cantabile;
using Cantabile.Core;
using GuiKit;
using GuiKit.Forms;
using System;

public sealed partial class MidiRouteDialog : Dialog
{
    /// <summary>
    /// The previous note number, used to turn the next note-on into a transpose interval.
    /// </summary>
    private int lastNote;
    /// <summary>
    /// True from SetRoute until OK, and while it is set OnClose rolls the route back to savedState.
    /// </summary>
    private bool undoPending;
    /// <summary>
    /// JSON snapshot of the route taken when the route was loaded; it is cleared once restored.
    /// </summary>
    private string savedState;
    private EndpointNode bindingEndpoint;
    private Action reload;
    private MidiRoute route;
    /// <summary>
    /// Set only while LoadFromRoute fills the controls.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Set only while a guarded action writes to the route.
    /// </summary>
    private bool applying;
    private MidiChannelBar sourceChannelBar;
    private MidiChannelBar targetChannelBar;
    private CheckBox programEnabledCheck;
    private InputSelector programSelector;
    private SpinnerTextField keyRangeMinField;
    private SpinnerTextField keyRangeMaxField;
    private IntegerSpinnerField transposeField;
    private CheckBox ignoreTransposeCheck;
    private CheckBox notesOnlyCheck;
    private CheckBox showKeyRangeCheck;
    private BasicColorComboBox keyRangeColorCombo;
    private CheckBox conditionCheck;
    private ControllerNumberBox conditionControllerBox;
    private ComboBox<ComparisonOperator> conditionOperatorCombo;
    private RangeSpinnerField conditionValueField;
    private CheckBox bindCheck;
    private RangeSpinnerField velocityInputMinField;
    private RangeSpinnerField velocityInputMaxField;
    private RangeSpinnerField velocityOutputMinField;
    private RangeSpinnerField velocityOutputMaxField;
    private Slider curveAmountSlider;
    private ViewGroup curveKindGroup;
    private LinePlot curvePlot;
    /// <summary>
    /// The single shared dialog, created on the first ShowForRoute call.
    /// </summary>
    private static MidiRouteDialog instance;
    /// <summary>
    /// Escape closes through OnClose, the close button's path, rather than OK, so pending edits
    /// are rolled back.
    /// </summary>
    protected override bool OnPreviewKeyEvent(GuiKit.Key a)
    {
        if ((a.EventKind == KeyEventKind.Down) && (a.KeyCode == 27))
        {
            this.OnClose();
            return true;
        }
        return base.OnPreviewKeyEvent(a);
    }
    /// <summary>
    /// Clearing undoPending first means OnClose's rollback condition no longer holds for these
    /// edits.
    /// </summary>
    public override void OnOK()
    {
        this.undoPending = false;
        base.Close();
    }
    private void Initialize()
    {
    }
    /// <summary>
    /// Unsubscribes from the old route and clears its binding before switching, so a replaced route
    /// stops driving this dialog. Passing null only detaches.
    /// </summary>
    private void SetRoute(MidiRoute newRoute)
    {
        if (this.route != null)
        {
            // Each new Action built from the same method and target compares equal to the one
            // added, so this removal matches the earlier subscription.
            this.route.RemoveChangeListener(new Action(this.OnRouteChanged));
            this.route.RemoveNameChangedHandler(new Action(this.UpdateTitle));
            this.route.OffDeviceNameChanged(new Action(this.UpdateTitle));
            this.route.RemoveClosedHandler(new Action(this.OnRouteRemoved));
            this.route.SetRouteBinding(null);
        }
        this.route = newRoute;
        if (this.route != null)
        {
            // Controls are filled before the handlers are added, so loading cannot trigger this
            // dialog's own change handling.
            this.LoadFromRoute();
            this.UpdateTitle();
            this.route.AddChangeListener(new Action(this.OnRouteChanged));
            this.route.AddNameChangedHandler(new Action(this.UpdateTitle));
            this.route.OnDeviceNameChanged(new Action(this.UpdateTitle));
            this.route.AddClosedHandler(new Action(this.OnRouteRemoved));
            if (this.bindCheck.Checked)
            {
                this.route.SetRouteBinding(this.bindingEndpoint);
            }
            // Every newly loaded route starts with a rollback pending until OK is pressed.
            this.undoPending = true;
            this.savedState = Serializer.ToJsonString(this.route, 0);
        }
    }
    /// <summary>
    /// Dropping the route first leaves it null, so no rollback is tried on a route that has closed.
    /// </summary>
    private void OnRouteRemoved()
    {
        this.SetRoute(null);
        base.Hide();
    }
    /// <summary>
    /// Skips the reload while one of this dialog's own edits is being written, since that edit
    /// raised the event.
    /// </summary>
    private void OnRouteChanged()
    {
        if (!this.applying)
        {
            this.reload();
        }
    }
    /// <summary>
    /// Whenever the dialog disappears it drops its route and unsubscribes all its handlers.
    /// </summary>
    protected override void OnDidDisappear()
    {
        this.SetRoute(null);
        base.OnDidDisappear();
    }
    public override void OnClose()
    {
        // Rollback needs a pending undo, a snapshot, and a host reached through the route's owner;
        // if any of these is missing, the edits stay.
        if ((((this.undoPending && (this.route != null)) && (this.savedState != null)) && (this.route.GetOwner() != null)) && (this.route.GetOwner().GetHost() != null))
        {
            this.route.GetOwner().GetHost().RunSuspended(new Action(this.RestoreSavedState));
        }
        base.Hide();
        this.SetRoute(null);
    }
    /// <summary>
    /// Wraps an edit so that it does nothing during loading and marks applying while it runs.
    /// </summary>
    private Action Guarded(Action action)
    {
        return delegate
        {
            if (!this.loading)
            {
                this.applying = true;
                action();
                this.applying = false;
            }
        };
    }
    /// <summary>
    /// Same as Guarded, but also redraws the velocity curve plot before applying is cleared.
    /// </summary>
    private Action GuardedWithRedraw(Action action)
    {
        return delegate
        {
            if (!this.loading)
            {
                this.applying = true;
                action();
                this.curvePlot.Redraw();
                this.applying = false;
            }
        };
    }
    /// <summary>
    /// Negative key range bounds mean unset and are shown as 0 and 127.
    /// </summary>
    private void LoadFromRoute()
    {
        if (this.route != null)
        {
            this.loading = true;
            this.sourceChannelBar.ChannelMask = this.route.SourceChannelMask;
            this.targetChannelBar.Channel = this.route.TargetChannel;
            this.programEnabledCheck.Checked = this.route.GetSourceProgramEnabled();
            this.programSelector.DisplayValue(this.route.GetSourceProgramNumber());
            this.keyRangeMinField.DisplayValue((this.route.KeyRangeMin < 0) ? 0 : this.route.KeyRangeMin);
            this.keyRangeMaxField.DisplayValue((this.route.KeyRangeMax < 0) ? 0x7f : this.route.KeyRangeMax);
            this.transposeField.SetIntValue(this.route.Transpose);
            this.conditionCheck.Checked = this.route.GetConditionEnabled();
            this.conditionControllerBox.DisplayValue(this.route.GetConditionCC());
            this.conditionOperatorCombo.SelectedItem = this.route.ConditionOperator;
            this.conditionValueField.DisplayValue(this.route.ConditionValue);
            this.ignoreTransposeCheck.Checked = this.route.GetIgnoreSharedTranspose();
            this.notesOnlyCheck.Checked = this.route.NotesOnly;
            this.showKeyRangeCheck.Checked = this.route.GetShowKeyRange();
            this.keyRangeColorCombo.SelectedItem = this.route.GetKeyRangeColor();
            this.velocityInputMinField.DisplayValue((int) this.route.VelocityCurve.InputMin);
            this.velocityInputMaxField.DisplayValue((int) this.route.VelocityCurve.InputMax);
            this.velocityOutputMinField.DisplayValue((int) this.route.VelocityCurve.OutputMin);
            this.velocityOutputMaxField.DisplayValue((int) this.route.VelocityCurve.OutputMax);
            // A curve amount in -1..1 maps to a slider value in 0..1: -1 gives 0, 0 gives 0.5, and
            // 1 gives 1.
            this.curveAmountSlider.Value = (float) (this.route.VelocityCurve.CurveAmount + 1.0) / 2f;
            // The curve kind's enum value is used directly as the radio index.
            this.curveKindGroup.SelectedRadioIndex = (int) this.route.VelocityCurve.CurveKind;
            // Loading is cleared before the redraw and the enable updates, which only read the
            // controls.
            this.loading = false;
            this.curvePlot.Redraw();
            this.UpdateProgramEnabled();
            this.UpdateConditionEnabled();
        }
    }
    private void UpdateProgramEnabled()
    {
        bool isChecked = this.programEnabledCheck.Checked;
        this.programSelector.Enabled = isChecked;
    }
    private void UpdateConditionEnabled()
    {
        bool isChecked = this.conditionCheck.Checked;
        this.conditionControllerBox.Enabled = isChecked;
        this.conditionOperatorCombo.Enabled = isChecked;
        this.conditionValueField.Enabled = isChecked;
    }
    /// <summary>
    /// Needs a route; it is only called from SetRoute and from route events while a route is set.
    /// </summary>
    private void UpdateTitle()
    {
        base.Title = string.Format(Localizer.Localize(StringTable2.cca(-1952094000)), this.route.GetTitle());
    }
    /// <summary>
    /// The first call creates the dialog with the shell's saved placement, hides it on every
    /// document switch, and stores its placement before each save. Later calls swap the route, then
    /// show and activate the dialog, or hide it when the route is null.
    /// </summary>
    public static void ShowForRoute(MidiRoute newRoute)
    {
        if (instance == null)
        {
            instance = new MidiRouteDialog(newRoute);
            instance.Owner = AppHost.Shell;
            instance.Placement = AppHost.Shell.MidiRouteSettingsDialogPlacement;
            instance.Show();
            HostController.GetInstance().AddDocumentSwitchedHandler(song => instance.Hide());
            AppHost.Shell.RegisterBeforeSave(() => AppHost.Shell.MidiRouteSettingsDialogPlacement = instance.Placement);
        }
        else
        {
            instance.SetRoute(newRoute);
            if (newRoute != null)
            {
                instance.Show();
                instance.Activate();
            }
            else
            {
                instance.Hide();
            }
        }
    }
    /// <summary>
    /// Returns a localized label for each of the six operators; any other value gets an unlocalized
    /// fallback string.
    /// </summary>
    private static string FormatOperator(ComparisonOperator op)
    {
        switch (op)
        {
            case ComparisonOperator.Equal:
                return Localizer.Localize(StringTable2.cca(-1952093693));

            case ComparisonOperator.NotEqual:
                return Localizer.Localize(StringTable2.cca(-1952093651));

            case ComparisonOperator.LessThan:
                return Localizer.Localize(StringTable2.cca(-1952093477));

            case ComparisonOperator.LessThanOrEqual:
                return Localizer.Localize(StringTable2.cca(-1952093500));

            case ComparisonOperator.GreaterThan:
                return Localizer.Localize(StringTable2.cca(-1952093458));

            case ComparisonOperator.GreaterThanOrEqual:
                return Localizer.Localize(StringTable2.cca(-1952093548));
        }
        return StringTable2.cca(-1952093509);
    }
    /// <summary>
    /// These Apply methods assume a route is set; only ApplyBinding checks for null.
    /// </summary>
    private void ApplySourceChannels()
    {
        this.route.SourceChannelMask = this.sourceChannelBar.ChannelMask;
    }
    private void ApplyTargetChannel()
    {
        this.route.TargetChannel = this.targetChannelBar.Channel;
    }
    private void ApplyKeyRangeMin()
    {
        this.route.KeyRangeMin = this.keyRangeMinField.ParseValue();
    }
    private void ApplyKeyRangeMax()
    {
        this.route.KeyRangeMax = this.keyRangeMaxField.ParseValue();
    }
    private void ApplyTranspose()
    {
        this.route.Transpose = this.transposeField.GetIntValue();
    }
    /// <summary>
    /// When checked, binds the route to the endpoint; when unchecked, clears the binding.
    /// </summary>
    private void ApplyBinding()
    {
        if (this.bindCheck.Checked)
        {
            if (this.route != null)
            {
                this.route.SetRouteBinding(this.bindingEndpoint);
            }
        }
        else if (this.route != null)
        {
            this.route.SetRouteBinding(null);
        }
    }
    private void ApplyIgnoreTranspose()
    {
        this.route.SetIgnoreSharedTranspose(this.ignoreTransposeCheck.Checked);
    }
    private void ApplyNotesOnly()
    {
        this.route.NotesOnly = this.notesOnlyCheck.Checked;
    }
    private void ApplyShowKeyRange()
    {
        this.route.SetShowKeyRange(this.showKeyRangeCheck.Checked);
    }
    private void ApplyKeyRangeColor()
    {
        this.route.SetKeyRangeColor(this.keyRangeColorCombo.SelectedItem);
    }
    private void ApplyVelocityInputMin()
    {
        this.route.VelocityCurve.InputMin = this.velocityInputMinField.ParseValue();
    }
    private void ApplyVelocityInputMax()
    {
        this.route.VelocityCurve.InputMax = this.velocityInputMaxField.ParseValue();
    }
    private void ApplyVelocityOutputMin()
    {
        this.route.VelocityCurve.OutputMin = this.velocityOutputMinField.ParseValue();
    }
    private void ApplyVelocityOutputMax()
    {
        this.route.VelocityCurve.OutputMax = this.velocityOutputMaxField.ParseValue();
    }
    private void ApplyCurveAmount()
    {
        // This is the inverse of the slider mapping in LoadFromRoute: a slider value of 0.25 gives
        // 0.25 × 2 − 1 = −0.5.
        this.route.VelocityCurve.CurveAmount = (this.curveAmountSlider.Value * 2.0) - 1.0;
    }
    private void SelectExpandCompress()
    {
        this.route.VelocityCurve.CurveKind = CurveKind.ExpandCompress;
    }
    private void SelectEnhance()
    {
        this.route.VelocityCurve.CurveKind = CurveKind.Enhance;
    }
    /// <summary>
    /// Returns 0 when there is no route or curve; otherwise the mapped value is narrowed to float
    /// precision before being returned as a double.
    /// </summary>
    private double EvaluateCurve(double input)
    {
        if ((this.route == null) || (this.route.VelocityCurve == null))
        {
            return 0.0;
        }
        return (float) this.route.VelocityCurve.Map(input);
    }
    /// <summary>
    /// Also enables or disables the program selector to match the checkbox.
    /// </summary>
    private void ApplyProgramEnabled()
    {
        this.route.SetSourceProgramEnabled(this.programEnabledCheck.Checked);
        this.UpdateProgramEnabled();
    }
    private void ApplyProgramNumber()
    {
        this.route.SetSourceProgramNumber(this.programSelector.ParseValue());
    }
    /// <summary>
    /// Also enables or disables the three condition controls to match the checkbox.
    /// </summary>
    private void ApplyConditionEnabled()
    {
        this.route.SetConditionEnabled(this.conditionCheck.Checked);
        this.UpdateConditionEnabled();
    }
    private void ApplyConditionController()
    {
        this.route.SetConditionCC(this.conditionControllerBox.ParseValue());
    }
    private void ApplyConditionOperator()
    {
        this.route.ConditionOperator = this.conditionOperatorCombo.SelectedItem;
    }
    private void ApplyConditionValue()
    {
        this.route.ConditionValue = this.conditionValueField.ParseValue();
    }
    private void ResetRoute()
    {
        this.route.ResetToDefaults();
    }
    /// <summary>
    /// Only note-on messages matter, and only a focused key range or transpose field takes the note
    /// number. For transpose the value is the interval from the previous note, so after note 60,
    /// note 64 sets a transpose of 4. lastNote starts at 0, so the very first note sets the
    /// transpose to its own number.
    /// </summary>
    private void OnMidiInput(MidiMessage message)
    {
        View lastFocusedView = ((Form) base.Client).LastFocusedView;
        if (message.IsNoteOn())
        {
            if (lastFocusedView == this.keyRangeMinField)
            {
                this.keyRangeMinField.DisplayValue(message.GetData1());
            }
            if (lastFocusedView == this.keyRangeMaxField)
            {
                this.keyRangeMaxField.DisplayValue(message.GetData1());
            }
            if (lastFocusedView == this.transposeField)
            {
                this.transposeField.SetIntValue(message.GetData1() - this.lastNote);
                this.lastNote = message.GetData1();
            }
        }
    }
    /// <summary>
    /// Overwrites the live route from the JSON snapshot and clears the snapshot, so it cannot be
    /// applied twice.
    /// </summary>
    private void RestoreSavedState()
    {
        Serializer.PopulateFromString(this.savedState, this.route, 0);
        this.savedState = null;
    }
}
