/*
 * A dialog for editing a ParameterBinding's source and target ranges, curve kind, curve amount and
 * out-of-range mode, with a live plot of the curve. The preview uses its own CurveMapping fixed to
 * 0..1 on both axes, so the plot shows only the curve's shape and not the ranges typed into the
 * fields. Changes to curve kind and amount go through OnCurveChanged, which updates that preview
 * mapping and redraws the plot. The binding is not changed while the dialog is open; OnOK copies
 * every control's value back to it at once.
 */
using System;
using Cantabile;
using Cantabile.Core;
using GuiKit;
using GuiKit.Forms;

sealed class CurveEditorDialog2 : Dialog
{
    ParameterBinding _mapping;
    BindingPointTextField _tbSourceRangeMin;
    BindingPointTextField _tbSourceRangeMax;
    BindingPointTextField _tbTargetRangeMin;
    BindingPointTextField _tbTargetRangeMax;
    OutOfRangeModeComboBox _cbOutOfRange;
    ComboBox<CurveKind> _cbCurveKind;
    Slider _sliderCurveAmount;
    LinePlot _plot;
    /// <summary>
    /// Used only by the plot. It is created before Content is built because the plot's Function
    /// lambda reads this field.
    /// </summary>
    CurveMapping _curveTransform;
    public CurveEditorDialog2(ParameterBinding mapping)
    {
        _curveTransform = new CurveMapping();

        _mapping = mapping;
        Title = Localizer.Localize("Edit Curve");

        // Unit input and output ranges keep the preview inside the plot's 0..1 axes, whatever
        // ranges the binding has.
        _curveTransform.InputMin = 0;
        _curveTransform.InputMax = 1;
        _curveTransform.OutputMin = 0;
        _curveTransform.OutputMax = 1;
        _curveTransform.CurveKind = mapping.CurveKind;
        _curveTransform.CurveAmount = mapping.CurveAmount;

        // Setup controls
        Content = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
            InitSubViews = new View[]
            {
                new LinearLayout(Orientation.Horizontal)
                {
                    Spacing = 8,
                    InitSubViews = new View[]
                    {
                        // Left: table of values
                        new GridLayout()
                        {
                            // Four columns per row: label, field, label, field. Rows that hold one
                            // control span the last three columns.
                            Columns = GridMetrics.Repeat(4, -2),
                            ColumnSpacing = 5,
                            RowSpacing = 5,
                            Height = -2,
                            InitSubViews = new View[]
                            {
                                // Row 1
                                new Label(Localizer.Localize("Source Min:"))  { },
                                _tbSourceRangeMin = CreateRangeField(mapping.GetSourceKind(), mapping.SourceRangeMin),
                                new Label(Localizer.Localize("Max:")) { },
                                _tbSourceRangeMax = CreateRangeField(mapping.GetSourceKind(), mapping.SourceRangeMax),

                                // Row 2
                                new Label(Localizer.Localize("Target Min:")) { },
                                _tbTargetRangeMin = CreateRangeField(mapping.GetTargetKind(), mapping.TargetRangeMin),
                                new Label(Localizer.Localize("Max:")) { },
                                _tbTargetRangeMax = CreateRangeField(mapping.GetTargetKind(), mapping.TargetRangeMax),

                                // Row 3
                                new Label(Localizer.Localize("Curve:")) { },
                                _cbCurveKind = new ComboBox<CurveKind>() 
                                { 
                                    FormatItem = (x) => CurveMapping.GetCurveKindName(x),
                                    LoadItems = new [] { CurveKind.None, CurveKind.ExpandCompress, CurveKind.Enhance }, 
                                    SelectedItem = mapping.CurveKind, 
                                    Width = 80, 
                                    ColumnSpan = 3, 
                                    SelectionChanged = OnCurveChanged
                                },

                                // Row 4
                                new Label(Localizer.Localize("Amount:")) { },
                                _sliderCurveAmount = new Slider() { Width = -1, ColumnSpan = 3, Value = (float)(mapping.CurveAmount + 1) / 2f, ValueChanged = OnCurveChanged  },

                                // Row 5
                                new Label(Localizer.Localize("Out of Range Mode:")) { },
                                _cbOutOfRange = new OutOfRangeModeComboBox() { SelectedItem=mapping.OutOfRangeMode },
                            }
                        },

                        // Right: plot
                        _plot = new LinePlot() { Width = 122, Height = 122, XRangeMin = 0, XRangeMax = 1.01, YRangeMin = 0, YRangeMax = 1.0, Function = (v) => _curveTransform.Map(v) }
                    }
                },

                new OKCancelButtons(Orientation.Horizontal)
            }
        };

        // Only when the binding reports a non-zero range do both fields of that pair get its Min
        // and Max as their limits. Otherwise the fields keep the limits they were created with.
        var source = _mapping.GetTargetRange();
        if (!source.IsZero())
        {
            _tbTargetRangeMin.minimum = source.Min;
            _tbTargetRangeMin.maximum = source.Max;
            _tbTargetRangeMax.minimum = source.Min;
            _tbTargetRangeMax.maximum = source.Max;
        }

        source = _mapping.GetSourceRange();
        if (!source.IsZero())
        {
            _tbSourceRangeMin.minimum = source.Min;
            _tbSourceRangeMin.maximum = source.Max;
            _tbSourceRangeMax.minimum = source.Min;
            _tbSourceRangeMax.maximum = source.Max;
        }

        // The initializers set SelectedItem and Value before assigning the change handlers, so no
        // handler runs during construction. This call does the first sync of the slider's enabled
        // state and the preview. It must stay last, because it uses _plot and the slider, which
        // are assigned only once Content is built.
        OnCurveChanged();
    }

    /// <summary>
    /// Each range field is set up in the same order: kind first, then value, then a fixed width of
    /// 120.
    /// </summary>
    static BindingPointTextField CreateRangeField(BindingPointKind kind, double value)
    {
        var field = new BindingPointTextField();
        field.SetKind(kind);
        field.SetValue(value);
        field.Width = 120;
        return field;
    }

    /// <summary>
    /// With CurveKind.None the slider is disabled, but its value is kept, and OnOK still saves it
    /// as CurveAmount.
    /// </summary>
    void OnCurveChanged()
    {
        _sliderCurveAmount.Enabled = _cbCurveKind.SelectedItem != CurveKind.None;
        _curveTransform.CurveKind = _cbCurveKind.SelectedItem;
        // The slider's 0..1 position maps linearly onto an amount of -1..1, the inverse of the
        // constructor's (amount + 1) / 2. For example, an amount of -0.5 puts the slider at 0.25,
        // and 0.25 * 2 - 1 gives back -0.5.
        _curveTransform.CurveAmount = _sliderCurveAmount.Value * 2 - 1;
        _plot.Redraw();
    }

    /// <summary>
    /// The fields return doubles, which are narrowed to float for the binding. The curve amount
    /// uses the same slider mapping as the preview. All fields are written before base.OnOK runs.
    /// </summary>
    public override void OnOK()
    {
        _mapping.SourceRangeMin = (float)_tbSourceRangeMin.GetValue();
        _mapping.SourceRangeMax = (float)_tbSourceRangeMax.GetValue();
        _mapping.TargetRangeMin = (float)_tbTargetRangeMin.GetValue();
        _mapping.TargetRangeMax = (float)_tbTargetRangeMax.GetValue();
        _mapping.CurveKind = _cbCurveKind.SelectedItem;
        _mapping.CurveAmount = _sliderCurveAmount.Value * 2 - 1;
        _mapping.OutOfRangeMode = _cbOutOfRange.SelectedItem;

        base.OnOK();
    }
}
