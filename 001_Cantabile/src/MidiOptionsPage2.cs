/*
 * Builds a MIDI options page as one vertical layout of three sections, each opened by a
 * SectionHeader. The first two sections each hold a combo-box row and a slider row, and the second
 * also ends with a check box. The third section holds a single combo box preloaded with three
 * entries. Every row pairs a fixed-width label with one control.
 */
using GuiKit;
using GuiKit.Forms;

internal sealed class MidiOptionsPage2 : OptionsPage
    {
        /// <summary>
        /// The page title comes from the string table and is passed to the base OptionsPage.
        /// </summary>
        public MidiOptionsPage2() :
                base(StringTable2.Lookup(-1952061379))
        {
        }

        public override View CreateLayout()
        {
            LinearLayout layout = new LinearLayout(Orientation.Vertical)
            {
                Padding = new EdgeInsets(20.0, -5.0, 10.0, 10.0)
            };
            layout.InitSubViews = new View[]
            {
                new SectionHeader(StringTable2.Lookup(-1952151146)),
                new LinearLayout(Orientation.Horizontal)
                {
                    Height = -2.0,
                    InitSubViews = new View[]
                    {
                        new Label(StringTable2.Lookup(-1952151164))
                        {
                            // Every label on the page gets the same 70-unit width, so the controls
                            // beside the labels line up across rows.
                            Width = 70.0
                        },
                        new ComboBox<string>
                        {
                            Width = -1.0
                        }
                    }
                },
                new LinearLayout(Orientation.Horizontal)
                {
                    Height = -2.0,
                    MarginTop = 5.0,
                    InitSubViews = new View[]
                    {
                        new Label(StringTable2.Lookup(-1952151110))
                        {
                            // The second row of the section gets a top margin of 5 to separate it
                            // from the combo-box row above, and the slider has a fixed width of
                            // 180.
                            Width = 70.0
                        },
                        new Slider
                        {
                            Width = 180.0
                        }
                    }
                },
                new SectionHeader(StringTable2.Lookup(-1952151125)),
                new LinearLayout(Orientation.Horizontal)
                {
                    Height = -2.0,
                    InitSubViews = new View[]
                    {
                        new Label(StringTable2.Lookup(-1952149924))
                        {
                            // Mirrors the first section's combo-box row: same label width and same
                            // combo-box width setting.
                            Width = 70.0
                        },
                        new ComboBox<string>
                        {
                            Width = -1.0
                        }
                    }
                },
                new LinearLayout(Orientation.Horizontal)
                {
                    Height = -2.0,
                    MarginTop = 5.0,
                    InitSubViews = new View[]
                    {
                        new Label(StringTable2.Lookup(-1952149934))
                        {
                            // Same label-and-slider row as in the first section, with the same 5
                            // margin above and 180 slider width.
                            Width = 70.0
                        },
                        new Slider
                        {
                            Width = 180.0
                        }
                    }
                },
                new CheckBox(StringTable2.Lookup(-1952149949))
                {
                    MarginTop = 15.0
                },
                new SectionHeader(StringTable2.Lookup(-1952150001)),
                new LinearLayout(Orientation.Horizontal)
                {
                    Height = -2.0,
                    InitSubViews = new View[]
                    {
                        new Label(StringTable2.Lookup(-1952149954))
                        {
                            // The last section's combo box is wider, fixed at 250, and is filled
                            // at construction with three string-table entries, unlike the two
                            // earlier combo boxes, which get no items here.
                            Width = 70.0
                        },
                        new ComboBox<string>
                        {
                            Width = 250.0,
                            LoadItems = new string[3]
                            {
                                StringTable2.Lookup(-1952149974),
                                StringTable2.Lookup(-1952149820),
                                StringTable2.Lookup(-1952149771)
                            }
                        }
                    }
                }
            };
            return layout;
        }

        public override void ApplyChanges()
        {
        }
    }
