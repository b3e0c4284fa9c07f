/*
 * Lets the user type an expression and see its evaluated result live. Every edit of the input
 * field calls Reevaluate. Reevaluate drops the previous parse, has the audio engine's
 * BindingTemplate parse the new text, renders the result into a read-only field and subscribes for
 * updates. An EvaluationState object carries the dialog and the evaluator into that subscription
 * callback, which re-renders whatever binding the dialog holds when it fires. OnWillDisappear
 * releases the last subscription.
 */
using Cantabile;
using Cantabile.Core;
using Cantabile.Core.ViewModels;
using Cantabile.Host.ViewModels;
using Cantabile.Util;
using GuiKit;
using GuiKit.Drawing;
using GuiKit.Forms;
using System;
using System.Windows;

internal sealed class ExpressionDialog : Dialog
{
    private TextField inputField;
    private TextField resultField;
    /// <summary>
    /// Holds the parsed expression that is currently subscribed, or null when nothing is
    /// subscribed.
    /// </summary>
    private object binding;

    public ExpressionDialog(string text)
    {
        base.Title = StringTable2.cca(-1952062993);
        base.Resizeable = true;
        LinearLayout layout = new LinearLayout(Orientation.Vertical);
        layout.Padding = new EdgeInsets(10.0);
        layout.Spacing = 8.0;
        layout.MinWidth = 320.0;
        View[] views = new View[5];
        views[0] = new Label(Localizer.Localize(StringTable2.cca(-1952090376)));
        LinearLayout inputRow = new LinearLayout(Orientation.Horizontal);
        inputRow.Width = -1.0;
        inputRow.Spacing = 5.0;
        inputRow.InitSubViews = new View[]
        {
            (this.inputField = new TextField
            {
                Text = text,
                Width = -1,
                Changed = new Action(Reevaluate)
            }),
            new Button(SpecialButton.Detail)
            {
                MinHeight = 22,
                Height = -1,
                PopupMenu = EditorMenus.CreateMenu(new Func<TextBase>(GetInputField), null),
                PopupMenuBelow = false
            }
        };
        views[1] = inputRow;
        views[2] = new Label(Localizer.Localize(StringTable2.cca(-1952090472)));
        views[3] = (this.resultField = new TextField
        {
            Width = -1,
            ReadOnly = true
        });
        views[4] = new OKCancelButtons(Orientation.Horizontal);
        layout.InitSubViews = views;
        base.Content = layout;
        // Runs after resultField is assigned, because Reevaluate writes to it, so the initial text
        // shows already evaluated.
        Reevaluate();
    }

    private void Reevaluate()
    {
        ExpressionDialog.EvaluationState state = new ExpressionDialog.EvaluationState();
        state.dialog = this;
        // Releasing before parsing leaves at most one binding subscribed at a time.
        ReleaseBinding();
        state.evaluator = HostController.GetInstance().GetAudioEngine().GetBindingTemplate();
        binding = state.evaluator.Parse(inputField.Text);
        resultField.Text = state.evaluator.Render(binding, null);
        state.evaluator.Subscribe(binding, new Action(state.UpdateResult));
    }

    private void ReleaseBinding()
    {
        // A repeated call does nothing, because binding is cleared after unsubscribing.
        if (binding != null)
        {
            HostController.GetInstance().GetAudioEngine().GetBindingTemplate().Unsubscribe(binding, null);
            binding = null;
        }
    }

    protected override void OnWillDisappear()
    {
        ReleaseBinding();
        base.OnWillDisappear();
    }

    public string GetInputText()
    {
        return inputField.Text;
    }

    private TextBase GetInputField()
    {
        return inputField;
    }

    private sealed class EvaluationState
    {
        public ExpressionDialog dialog;

        public BindingTemplate evaluator;

        public EvaluationState()
        {
        }

        internal void UpdateResult()
        {
            // Reads dialog.binding at call time, not the binding that was current when this state
            // was subscribed.
            dialog.resultField.Text = evaluator.Render(dialog.binding, null);
        }
    }
}
