/*
 * Builds the MIDI route editor and wires each control to the route. The constructor sets up the
 * reload delegate and the MIDI binding endpoint, then lays out the controls, then hands over the
 * route. A two-column grid holds most editors, each paired with a label or check box. Under the
 * grid come a velocity curve plot, the bind check box, and a row with Reset and OK/Cancel. The
 * velocity and curve controls use GuardedWithRedraw because the plot draws EvaluateCurve from
 * their values. The bind check box and Reset button call their handlers directly, without the
 * Guarded wrapper.
 */
using Cantabile;
using Cantabile.Core;
using GuiKit;
using GuiKit.Forms;
using System;

/// <summary>
/// The dialog's layout: every control writes its route property through Guarded (or
/// GuardedWithRedraw for the velocity curve), and route changes reload all controls.
/// </summary>
public sealed partial class MidiRouteDialog
{
    /// <summary>
    /// Control fields are assigned inside the Content initializer, so they stay null until that
    /// expression finishes. Anything that reads them must run after it.
    /// </summary>
    public MidiRouteDialog(MidiRoute route)
    {
        // Set before Initialize and SetRoute run, so the reload path exists by the time either of
        // them needs it.
        this.reload = this.LoadFromRoute;
        // Incoming MIDI on the shown route reaches OnMidiInput (learning) while "bind" is checked.
        this.bindingEndpoint = new EndpointNode();
        this.bindingEndpoint.SetHandler(this.OnMidiInput);
        this.Initialize();

        // The layout stacks four parts vertically with 8 pixels between them and 10 pixels of
        // padding: the parameter grid, the 122-pixel-square curve plot, the bind check box, and
        // the button row. The plot covers 0 to 127 on both axes, the MIDI velocity range, so an
        // input velocity maps to its output velocity in the same units.
        Content = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
            InitSubViews = new View[]
            {
                new GridLayout()
                {
                    // The subviews below are listed in pairs for the two columns. Each pair is a
                    // caption (a label, or the program or condition check box) followed by its
                    // editor. A Row counts as one child, so it fills a single cell.
                    Columns = GridMetrics.Repeat(2, LayoutElement.SizeType.Automatic),
                    ColumnSpacing = 8,
                    RowSpacing = 5,
                    Height = LayoutElement.SizeType.Automatic,
                    InitSubViews = new View[]
                    {
                        new Label(Localizer.Localize(Strings.MidiRouteDialog_SourceChannels)),
                        this.sourceChannelBar = new MidiChannelBar() { MultiSelect = true, Changed = Guarded(ApplySourceChannels) },
                        new Label(Localizer.Localize(Strings.MidiRouteDialog_TargetChannel)),
                        this.targetChannelBar = new MidiChannelBar() { MultiSelect = false, HasSameButton = true, Changed = Guarded(ApplyTargetChannel) },
                        this.programEnabledCheck = new CheckBox(Localizer.Localize(Strings.MidiRouteDialog_ProgramNumber)) { Click = Guarded(ApplyProgramEnabled) },
                        this.programSelector = new InputSelector(false) { Changed = Guarded(ApplyProgramNumber) },
                        new Label(Localizer.Localize(Strings.MidiRouteDialog_KeyRange)),
                        Row(this.keyRangeMinField = new SpinnerTextField() { Changed = Guarded(ApplyKeyRangeMin) },
                            this.keyRangeMaxField = new SpinnerTextField() { Changed = Guarded(ApplyKeyRangeMax) },
                            this.showKeyRangeCheck = new CheckBox(Localizer.Localize(Strings.MidiRouteDialog_ShowKeyRange)) { Click = Guarded(ApplyShowKeyRange) },
                            this.keyRangeColorCombo = new BasicColorComboBox() { SelectionChanged = Guarded(ApplyKeyRangeColor) }),
                        new Label(Localizer.Localize(Strings.MidiRouteDialog_Transpose)),
                        Row(this.transposeField = new IntegerSpinnerField() { Changed = Guarded(ApplyTranspose) },
                            this.ignoreTransposeCheck = new CheckBox(Localizer.Localize(Strings.MidiRouteDialog_IgnoreSharedTranspose)) { Click = Guarded(ApplyIgnoreTranspose) },
                            this.notesOnlyCheck = new CheckBox(Localizer.Localize(Strings.MidiRouteDialog_NotesOnly)) { Click = Guarded(ApplyNotesOnly) }),
                        this.conditionCheck = new CheckBox(Localizer.Localize(Strings.MidiRouteDialog_Condition)) { Click = Guarded(ApplyConditionEnabled) },
                        Row(this.conditionControllerBox = new ControllerNumberBox() { Changed = Guarded(ApplyConditionController) },
                            this.conditionOperatorCombo = new ComboBox<ComparisonOperator>()
                            {
                                FormatItem = FormatOperator,
                                LoadItems = (ComparisonOperator[])Enum.GetValues(typeof(ComparisonOperator)),
                                SelectionChanged = Guarded(ApplyConditionOperator),
                            },
                            this.conditionValueField = new RangeSpinnerField() { Changed = Guarded(ApplyConditionValue) }),
                        new Label(Localizer.Localize(Strings.MidiRouteDialog_VelocityIn)),
                        Row(this.velocityInputMinField = new RangeSpinnerField() { Changed = GuardedWithRedraw(ApplyVelocityInputMin) },
                            this.velocityInputMaxField = new RangeSpinnerField() { Changed = GuardedWithRedraw(ApplyVelocityInputMax) }),
                        new Label(Localizer.Localize(Strings.MidiRouteDialog_VelocityOut)),
                        Row(this.velocityOutputMinField = new RangeSpinnerField() { Changed = GuardedWithRedraw(ApplyVelocityOutputMin) },
                            this.velocityOutputMaxField = new RangeSpinnerField() { Changed = GuardedWithRedraw(ApplyVelocityOutputMax) }),
                        new Label(Localizer.Localize(Strings.MidiRouteDialog_CurveAmount)),
                        Row(this.curveKindGroup = new LinearLayout(Orientation.Horizontal)
                            {
                                RadioGroup = true,
                                Spacing = 5,
                                // Radio order follows CurveKind: ExpandCompress = 0, Enhance = 1.
                                InitSubViews = new View[]
                                {
                                    new RadioButton(CurveMapping.GetCurveKindName(CurveKind.ExpandCompress)) { Click = GuardedWithRedraw(SelectExpandCompress) },
                                    new RadioButton(CurveMapping.GetCurveKindName(CurveKind.Enhance)) { Click = GuardedWithRedraw(SelectEnhance) },
                                }
                            },
                            this.curveAmountSlider = new Slider() { Width = 120, ValueChanged = GuardedWithRedraw(ApplyCurveAmount) }),
                    }
                },
                this.curvePlot = new LinePlot()
                {
                    Width = 122,
                    Height = 122,
                    XRangeMin = 0,
                    XRangeMax = 127,
                    YRangeMin = 0,
                    YRangeMax = 127,
                    Function = EvaluateCurve,
                },
                this.bindCheck = new CheckBox(Localizer.Localize(Strings.MidiRouteDialog_BindToRoute)) { Click = ApplyBinding },
                Row(new Button(Localizer.Localize(Strings.MidiRouteDialog_Reset)) { Click = ResetRoute },
                    new OKCancelButtons(Orientation.Horizontal)),
            }
        };

        // Called last, after every control field is set, so the reload that follows a route change
        // finds all controls in place.
        this.SetRoute(route);
    }

    /// <summary>
    /// Puts several editors in one grid cell: a horizontal strip with 5 pixels of spacing that
    /// sizes its height to its contents.
    /// </summary>
    static LinearLayout Row(params View[] views)
    {
        return new LinearLayout(Orientation.Horizontal) { Spacing = 5, Height = LayoutElement.SizeType.Automatic, InitSubViews = views };
    }
}
