/*
 * Edits a TransposeFilterItem. BuildView creates the controls and stores them in fields,
 * LoadFromModel copies the model's values into them and SaveToModel copies them back. Every
 * control's change event calls CommitChange. BuildView has to run before the load and save
 * methods, since those fields are assigned only there.
 */
using GuiKit.Forms;

public sealed class TransposeEditor : MappingEditorBase
{
    public TransposeEditor(MidiFilterItem item) : base(item)
    {
        // The cast throws InvalidCastException if the item passed in is not a TransposeFilterItem.
        model = (TransposeFilterItem)item;
    }

    TransposeFilterItem model;

    public override View BuildView()
    {
        return new LinearLayout(GuiKit.Orientation.VERTICAL)
        {
            Spacing = 5,
            InitSubViews = new View[] {
                new Label(Localizer.Localize(StringTable2.cca(-1952097088))),
                channelBar = new MidiChannelBar() { Changed = CommitChange },

                new GridLayout()
                {
                    Columns = GuiKit.GridMetrics.Repeat(4, -2),
                    ColumnSpacing = 10,
                    RowSpacing = 5,
                    InitSubViews = new View[] {
                        new Label(Localizer.Localize(StringTable2.cca(-1952096189))),
                        keyRangeMin = new SpinnerTextField() { Changed = CommitChange },
                        new Label(Localizer.Localize(StringTable2.cca(-1952095200))),
                        keyRangeMax = new SpinnerTextField() { Changed = CommitChange },
                        new Label(Localizer.Localize(StringTable2.cca(-1952096154))),
                        transpose = new IntegerSpinnerField() { 
                             Width=-1, 
                             Changed=CommitChange, 
                             ColumnSpan=3 
                        },
                        new Label(Localizer.Localize(StringTable2.cca(-1952095603))),
                        newChannel = new IndexComboBox() { SelectionChanged=CommitChange, ColumnSpan=1 },
                    },
                },
            }
        };
    }

    protected override void LoadFromModel()
    {
        channelBar.ChannelMask=model.ChannelMask;
        keyRangeMin.DisplayValue(model.KeyRangeMin);
        keyRangeMax.DisplayValue(model.KeyRangeMax);
        // The transpose amount is kept as an integer.
        transpose.SetIntValue(model.Transpose);
        newChannel.SelectedItem=model.NewChannel;
    }

    protected override void SaveToModel()
    {
        model.ChannelMask = channelBar.ChannelMask;
        model.KeyRangeMin = keyRangeMin.ParseValue();
        model.KeyRangeMax = keyRangeMax.ParseValue();
        model.Transpose = transpose.GetIntValue();
        model.NewChannel = newChannel.SelectedItem;
    }

    MidiChannelBar channelBar;
    SpinnerTextField keyRangeMin;
    SpinnerTextField keyRangeMax;
    IntegerSpinnerField transpose;
    IndexComboBox newChannel;
}
