/*
 * Edits a ParameterBinding's controller encoding, jog sensitivity, input and output ranges,
 * response curve and out-of-range mode. The constructor builds every control from the binding's
 * current values. A private CurveMapping with fixed unit ranges follows the chosen curve kind and
 * amount, so the LinePlot shows only the curve's shape. UpdateCurve keeps that preview in step
 * with the curve controls, and UpdateControls enables controls according to whether the chosen
 * encoding is absolute. Nothing here writes to the binding until OnOK, which copies every control
 * back into it.
 */
using GuiKit;
using GuiKit.Forms;
using Cantabile;
using Cantabile.Core;

internal sealed class CurveEditorDialog : GuiKit.Dialog
{
	/// <summary>
	/// The binding being edited; its fields are read to fill the controls and assigned only in
	/// OnOK.
	/// </summary>
	ParameterBinding _originalValue;

	ComboBox<ControllerEncoding> _cmbEncoding;
	Label _labelJogSensitivity;
	DoubleField _txtJogSensitivity;

	Label _labelInputRangeMin;
	BindingPointTextField _txtInputRangeMin;
	Label _labelInputRangeMax;
	BindingPointTextField _txtInputRangeMax;

	Label _labelOutputRangeMin;
	BindingPointTextField _txtOutputRangeMin;
	Label _labelOutputRangeMax;
	BindingPointTextField _txtOutputRangeMax;

	OutOfRangeModeComboBox _cmbOutOfRangMode;

	ComboBox<CurveKind> _cmbCurveKind;
	Slider _sliderCurveAmount;

	LinePlot _linePlot;
	/// <summary>
	/// Preview-only mapping that the plot's Function closure calls for each x; it never reaches the
	/// binding.
	/// </summary>
	CurveMapping _editCalc;

	public CurveEditorDialog(ParameterBinding editValue)
	{
		_editCalc = new CurveMapping();
		Title = InterfaceText.RemapEditor_Title;
		_originalValue = editValue;

		// Unit ranges on both axes make the preview match the plot's 0..1 axes whatever ranges the
		// binding really uses.
		_editCalc.InputMin = 0;
		_editCalc.InputMax =  1;
		_editCalc.OutputMin = 0;
		_editCalc.OutputMax = 1;
		_editCalc.CurveKind = editValue.CurveKind;
		_editCalc.CurveAmount = editValue.CurveAmount;

		Content = new LinearLayout(Orientation.Vertical)
		{
			Padding = new EdgeInsets(10),
			Spacing = 8,
			InitSubViews = new View[] {
					new LinearLayout(Orientation.Horizontal)
					{
						Spacing = 5,
						Height = LayoutElement.SizeType.Automatic,
						MarginBottom = 10,
						InitSubViews = new View[] {
							new Label(InterfaceText.RemapEditor_Encoding),
							_cmbEncoding = new ComboBox<ControllerEncoding>()
							{
								Width = 230,
								FormatItem = ParameterBinding.GetEncodingName,
								LoadItems = new ControllerEncoding[]
								{
									ControllerEncoding.Absolute,
									ControllerEncoding.AbsoluteWithJumpPrevention,
									ControllerEncoding.RelativeMode1,
									ControllerEncoding.RelativeMode2,
									ControllerEncoding.RelativeMode3
								},
								SelectedItem = editValue.GetControllerEncoding(),
								SelectionChanged = UpdateControls,
							},
							_labelJogSensitivity = new Label(Localizer.Localize(InterfaceText.RemapEditor_JogSensitivity)),
							_txtJogSensitivity = new DoubleField() { Width = 120, Value=editValue.GetRelativeScaling() * 100 }
						}
					},
					new LinearLayout(Orientation.Horizontal)
					{
						Spacing = 8,
						InitSubViews = new View[] {

							new GridLayout()
							{
								// Four auto-sized columns hold two label/field pairs per row; the
								// curve combo and amount slider span the three columns after their
								// label.
								Columns = GridMetrics.Repeat(4,LayoutElement.SizeType.Automatic),
								ColumnSpacing = 5,
								RowSpacing = 5,
								Height = LayoutElement.SizeType.Automatic,

								InitSubViews = new View[] {
									_labelInputRangeMin = new Label(Localizer.Localize(InterfaceText.RemapEditor_InputMin)),
									_txtInputRangeMin = CreateRangeField(_originalValue.GetSourceKind(), _originalValue.SourceRangeMin),
									_labelInputRangeMax = new Label(Localizer.Localize(InterfaceText.RemapEditor_InputMax)),
									_txtInputRangeMax = CreateRangeField(_originalValue.GetSourceKind(), _originalValue.SourceRangeMax),
									_labelOutputRangeMin = new Label(Localizer.Localize(InterfaceText.RemapEditor_OutputMin)),
									_txtOutputRangeMin = CreateRangeField(_originalValue.GetTargetKind(), _originalValue.TargetRangeMin),
									_labelOutputRangeMax = new Label(Localizer.Localize(InterfaceText.RemapEditor_OutputMax)),
									_txtOutputRangeMax = CreateRangeField(_originalValue.GetTargetKind(), _originalValue.TargetRangeMax),
									new Label(Localizer.Localize(InterfaceText.RemapEditor_Curve)),
									_cmbCurveKind = new ComboBox<CurveKind>() { ColumnSpan = 3, FormatItem = kind => CurveMapping.GetCurveKindName(kind), LoadItems = new CurveKind[] { CurveKind.None, CurveKind.ExpandCompress,CurveKind.Enhance }, SelectedItem = editValue.CurveKind, Width=80, SelectionChanged = OnCurveKindChanged },
									new Label(InterfaceText.RemapEditor_Amount),
									_sliderCurveAmount = new Slider() { ColumnSpan=3, Width=LayoutElement.SizeType.Star, Value=(editValue.CurveAmount+1)/2, ValueChanged=UpdateCurve },
									new Label(Localizer.Localize(InterfaceText.RemapEditor_OutOfRangeMode)),
									_cmbOutOfRangMode = new OutOfRangeModeComboBox()
									{
										SelectedItem = editValue.OutOfRangeMode 
									},
								},

							},

							// Right Plot
							_linePlot = new LinePlot()
							{
								Width = 122,
								Height = 122,
								XRangeMin = 0,
								XRangeMax = 1.01,
								YRangeMin = 0,
								YRangeMax = 1,
								Function = (x) => { return _editCalc.Map(x); }
							},
						}
					},
					new OKCancelButtons(Orientation.Horizontal)
				}
		};

		// A zero target range leaves the output fields' default limits; otherwise both output
		// fields are clamped to the same min and max.
		var range = _originalValue.GetTargetRange();
		if (!range.IsZero())
		{
			_txtOutputRangeMin.minimum = range.Min;
			_txtOutputRangeMin.maximum = range.Max;
			_txtOutputRangeMax.minimum = range.Min;
			_txtOutputRangeMax.maximum = range.Max;
		}

		// The same rule applies to the input fields, using the binding's source range.
		range = _originalValue.GetSourceRange();
		if (!range.IsZero())
		{
			_txtInputRangeMin.minimum = range.Min;
			_txtInputRangeMin.maximum = range.Max;
			_txtInputRangeMax.minimum = range.Min;
			_txtInputRangeMax.maximum = range.Max;
		}

		// Runs once after all controls exist, so the preview and the enabled states match the
		// initial values before any change event fires.
		UpdateCurve();
		UpdateControls();
	}

	/// <summary>
	/// The field's kind comes from the binding's source or target kind, so input and output fields
	/// can differ in kind for one binding.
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
	/// Pushes the combo and slider into the preview mapping, then redraws the plot, whose closure
	/// reads the updated mapping.
	/// </summary>
	void UpdateCurve()
	{
		_editCalc.CurveKind = _cmbCurveKind.SelectedItem;
		// The slider runs 0..1 while curve amount runs -1..1; for example slider 0.75 gives
		// 0.75*2-1 = 0.5, the inverse of the constructor's (amount+1)/2.
		_editCalc.CurveAmount = _sliderCurveAmount.Value * 2 - 1;
		_linePlot.Redraw();
	}

	/// <summary>
	/// Calls the base first, then copies each control back, narrowing the double field values to
	/// float.
	/// </summary>
	public override void OnOK()
	{
		// Save the changes to the configuration
		base.OnOK();
		_originalValue.SourceRangeMin = (float)_txtInputRangeMin.GetValue();
		_originalValue.SourceRangeMax = (float)_txtInputRangeMax.GetValue();
		_originalValue.TargetRangeMin = (float)_txtOutputRangeMin.GetValue();
		_originalValue.TargetRangeMax = (float)_txtOutputRangeMax.GetValue();
		_originalValue.SetControllerEncoding(_cmbEncoding.SelectedItem);
		// The field shows scaling as a percentage, so 50 in the field is stored as 0.5; the
		// constructor multiplies by 100.
		_originalValue.SetRelativeScaling((float) (_txtJogSensitivity.Value / 100.0));
		_originalValue.CurveKind = _cmbCurveKind.SelectedItem;
		_originalValue.CurveAmount = _sliderCurveAmount.Value * 2 - 1;
		_originalValue.OutOfRangeMode = _cmbOutOfRangMode.SelectedItem;
	}

	/// <summary>
	/// Absolute and AbsoluteWithJumpPrevention enable the input range, curve, plot and out-of-range
	/// controls; the relative modes enable only jog sensitivity. The output range fields are left
	/// enabled in every mode.
	/// </summary>
	void UpdateControls()
	{
		var enc = _cmbEncoding.SelectedItem;
		bool absolute = enc == ControllerEncoding.Absolute || enc == ControllerEncoding.AbsoluteWithJumpPrevention;
		_txtInputRangeMin.Enabled = absolute;
		_labelInputRangeMax.Enabled = absolute;
		_labelInputRangeMin.Enabled = absolute;
		_txtInputRangeMax.Enabled = absolute;
		_labelJogSensitivity.Enabled = !absolute;
		_txtJogSensitivity.Enabled = !absolute;
		_cmbCurveKind.Enabled = absolute;
		// The amount slider also needs a curve kind other than None, so it is refreshed whenever
		// the curve kind changes.
		_sliderCurveAmount.Enabled = _cmbCurveKind.SelectedItem != CurveKind.None && absolute;
		_linePlot.Enabled = absolute;
		_cmbOutOfRangMode.Enabled = absolute;
	}

	/// <summary>
	/// A curve kind change alters both the preview and the slider's enabled state, so both updates
	/// run.
	/// </summary>
	private void OnCurveKindChanged()
	{
		UpdateCurve();
		UpdateControls();
	}
}
