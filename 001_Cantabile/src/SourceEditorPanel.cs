/*
 * Editor panel for an AfterTouchToControllerFilter, with controls for the channel mask, source
 * kind, note number, target controller and target channel. LoadFromModel copies the filter's
 * values into the controls, and SaveToModel copies them back. Every control calls CommitChange
 * when edited. The note box is enabled only while the kind is SpecificNote.
 */
using GuiKit;
using GuiKit.Forms;
using Cantabile;
using SkiaSharp;
using System.Linq;

public sealed class SourceEditorPanel : MappingEditorBase
{
    AfterTouchToControllerFilter _filter;
    MidiChannelBar _channels;
    ComboBox<AfterTouchToControllerFilter.SourceKindType> _kind;
    SpinnerTextField _note;
    ControllerNumberBox _controller;
    IndexComboBox _channel;

    public SourceEditorPanel(MidiFilterItem source) : base(source)
    {
        // The hard cast throws InvalidCastException if the source is any other filter type.
        _filter = (AfterTouchToControllerFilter)source;
    }

    public override View BuildView()
    {
        // The grid has six columns per row. The first row is the kind label, the combo spanning
        // three columns, the note label and the note box. The second row holds the controller and
        // channel label-and-control pairs.
        var panel = new LinearLayout(GuiKit.Orientation.Vertical)
        {
            Spacing=5,
            InitSubViews = new View[]
            {
                new Label(Strings.MidiLFOControlSourceChannelFilter.Localize()),
                _channels = new MidiChannelBar { Changed = CommitChange, },

                new GridLayout()
                {
                    Columns = GridMetrics.Repeat(6, -2),
                    ColumnSpacing = 5,
                    RowSpacing = 5,

                    Height = -2,

                    InitSubViews = new View[]
                    {
                        new Label(Strings.MidiLFOControlSourceMessageKind.Localize()),
                        _kind = new ComboBox<AfterTouchToControllerFilter.SourceKindType>()
                        {
                            ColumnSpan = 3,
                            Width = -1,
											FormatItem = (item)=>
												{
													// Gives the text for each kind. Any value not listed
													// falls through to the ArgumentException below.
													// Because LoadItems takes every enum value, adding a
													// kind without a case here makes formatting throw.
													switch (item)
													{
						                                case AfterTouchToControllerFilter.SourceKindType.AnyNoteAverage:
							                                return Strings.MidiLFOControlSourceAverageNoteVelocity.Localize();

						                                case AfterTouchToControllerFilter.SourceKindType.AnyNoteMaximum:
							                                return Strings.MidiLFOControlSourceAnyNoteVelocity.Localize();

						                                case AfterTouchToControllerFilter.SourceKindType.SpecificNote:
							                                return Strings.MidiLFOControlSourceSpecificNote.Localize();														
													}

													throw new System.ArgumentException();
												},
											LoadItems = (System.Enum.GetValues(typeof(AfterTouchToControllerFilter.SourceKindType)).Cast<AfterTouchToControllerFilter.SourceKindType>()),
											SelectionChanged = ()=>
												{
													// Makes the note box follow the selected kind before
													// the change is committed.
													_note.Enabled = _kind.SelectedItem==AfterTouchToControllerFilter.SourceKindType.SpecificNote;
													CommitChange();
												}
                        },

                        new Label(Strings.MidiLFOControlSourceNoteNumber.Localize()),
                        _note=new SpinnerTextField()
                        {
                            Changed = CommitChange
                        },

                        new Label(Strings.MidiLFOControlSourceController.Localize()),
                        _controller=new ControllerNumberBox
                        {
                            Changed = CommitChange,
                        },

                        new Label(Strings.MidiLFOControlSourceChannel.Localize()),
                        _channel=new IndexComboBox
                        {
                            Width = 65,
                            SelectionChanged = CommitChange,
                        },
                    }
                }
            }
        };

        return panel;
    }

    protected override void LoadFromModel()
    {
        _channels.ChannelMask = _filter.ChannelMask;
        _kind.SelectedItem = _filter.SourceKind;
        // The note and controller boxes are written through DisplayValue here and read back
        // through ParseValue in SaveToModel.
        _note.DisplayValue(_filter.SourceNote);
        _controller.DisplayValue(_filter.TargetController);
        _channel.SelectedItem = _filter.TargetChannel;
    }

    protected override void SaveToModel()
    {
        _filter.ChannelMask = _channels.ChannelMask;
        _filter.SourceKind = _kind.SelectedItem;
        _filter.SourceNote = _note.ParseValue();
        _filter.TargetController = _controller.ParseValue();
        _filter.TargetChannel = _channel.SelectedItem;
    }

    public override void ApplyMidiMessage(View v, MidiMessage message)
    {
        // Incoming MIDI is not applied to the target-controller box. Every other view gets the
        // base handling.
        if (v == _controller)
        {
            // Don't update destination
        }
        else
        {
            base.ApplyMidiMessage(v, message);
        }
    }

    void OnChanged()
    {
        // Same rule as the kind selector's handler: enable the note box only for SpecificNote,
        // then commit.
        _note.Enabled=_kind.SelectedItem==AfterTouchToControllerFilter.SourceKindType.SpecificNote;
        CommitChange();
    }
}
