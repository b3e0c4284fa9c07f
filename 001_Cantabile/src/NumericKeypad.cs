/*
 * Draws an on-screen keypad of three-key rows plus a full-width Clear key, and reports taps
 * through its KeyPressed action. Each KeyButton follows one pointer and shows the pressed style
 * while that pointer is over it. On release it finds the enclosing NumericKeypad and raises
 * KeyPressed.
 */
using GuiKit;
using Composited = GuiKit.Composited;
using System;

internal sealed class NumericKeypad : Composited.LinearLayout
{
    private float keyWidth;
    private float keyHeight;

    public NumericKeypad()
        : base(Orientation.Vertical)
    {
        keyWidth = 60;
        keyHeight = 50;

        // Three 60-wide keys, two 6-wide gaps and 6 of padding on each side: 180 + 12 + 12 = 204.
        Width = keyWidth * 3 + 24;
        Height = -2;
        Background = GuiTheme.ProgressTrackColor;

        Padding = new EdgeInsets(6);

        Spacing = 6;

        // Three letter-group rows come before three digit rows. Only single-character labels
        // produce a character key, so the three-letter keys raise no KeyPressed on release.
        InitSubViews = new Composited.View[] 
        {
            BuildRow("QWE", "ASD", "ZXC"),
            BuildRow("RTY", "FGH", "VBN"),
            BuildRow("UIO", "JKL", "M,."),
            BuildRow("7", "8", "9"),
            BuildRow("4", "5", "6"),
            BuildRow("1", "2", "3"),
            new KeyButton("Clear") { Height = keyHeight }, 
        };
    }

    Composited.View BuildRow(string s1, string s2, string s3)
    {
        return new Composited.LinearLayout(Orientation.Horizontal)
        {
            Spacing = 6,
            Height = keyHeight,
            InitSubViews = new Composited.View[]
            {
                new KeyButton(s1),
                new KeyButton(s2),
                new KeyButton(s3),
            }
        };
    }

    private sealed class KeyButton : Composited.Label
    {
        public KeyButton(string text)
            : base(text)
        {
            Width = -1;
            Height = -1;

            Font = GuiTheme.TitleFont;
            Gravity = Gravity.Center;

            // Pressed keys draw with the button drawable, other keys with the large frame.
            Background = new SelectDrawable(new StyleSelector<IDrawable>.Option[] {
                new StyleSelector<IDrawable>.Option(ControlState.Pressed, ControlState.Pressed, GuiTheme.ButtonDrawable),
                new StyleSelector<IDrawable>.Option(GuiTheme.LargeFrameDrawable),
            });

            // Pressed keys draw their text in the backdrop colour, other keys in the success
            // colour.
            TextColor = new SelectColor(new StyleSelector<Color>.Option[] {
                new StyleSelector<Color>.Option(ControlState.Pressed, ControlState.Pressed, GuiTheme.BackdropColor),
                new StyleSelector<Color>.Option(GuiTheme.SuccessColor)
            });
        }

        /// <summary>
        /// Index of the pointer that owns this key, or -1 when none. Other pointers are ignored
        /// until the owner is released, exits or is cancelled.
        /// </summary>
        int touchId = -1;
        protected override void OnPointerEvent(PointerEvent evt, int touchIndex, Vector location)
        {
            switch (evt)
            {
                case PointerEvent.Pressed:
                case PointerEvent.Enter:
                    if (touchId == -1)
                    {
                        touchId = touchIndex;
                        CapturePointer(touchIndex);
                        StatePressed = true;
                    }
                    break;

                case PointerEvent.Move:
                    if (touchId == touchIndex)
                    {
                        // Sliding off the key clears the pressed look but keeps ownership, so
                        // sliding back on presses it again.
                        StatePressed = Bounds.Contains(location);
                    }
                    break;

                case PointerEvent.Exit:
                case PointerEvent.Cancelled:
                    if (touchId == touchIndex)
                    {
                        StatePressed = false;
                        touchId = -1;
                    }
                    break;

                case PointerEvent.Released:
                    if (touchId == touchIndex)
                    {
                        // Send key
                        if (StatePressed)
                        {
                            // Reached only when the owning pointer is released while StatePressed
                            // is still true, meaning it ended inside the key.
                            var parent = SuperviewOfType<NumericKeypad>();
                            if (parent.KeyPressed != null)
                            {
                                // A single-character label sends a Character key carrying that
                                // text; the Clear key instead sends a Down key with KeyCode 13.
                                if (Text.Length == 1)
                                {
                                    parent.KeyPressed(new Key() 
                                    {
                                        EventKind = KeyEventKind.Character,
                                        Characters = Text,
                                    });
                                }
                                else if (Text == Localizer.Localize("Clear"))
                                {
                                    parent.KeyPressed(new Key()
                                    {
                                        EventKind = KeyEventKind.Down,
                                        KeyCode = 13,
                                    });
                                }
                            }
                        }


                        // Reset on every release by the owning pointer, whether or not a key
                        // fired, so the next touch can claim the key.
                        StatePressed = false;
                        touchId = -1;
                    }
                    break;
            }

            // The base handler runs for every event, after this key's own pointer tracking.
            base.OnPointerEvent(evt, touchIndex, location);
        }
    }

    /// <summary>
    /// Optional listener; when it is null, a release only resets the key.
    /// </summary>
    public Action<Key> KeyPressed;
}
