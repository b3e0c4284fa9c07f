/*
 * Turns template text into a list of literal and binding segments, where each binding is written
 * inside square brackets, and renders that list against a scope. Subscribers attach actions to a
 * parsed list, and the list listens to its binding expressions only while it has actions. A value
 * change marks the list as changed. When the ExpressionHost ends a batch, every marked list runs
 * its actions once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GuiKit;

public sealed class BindingTemplate
{
    public BindingTemplate(ExpressionHost bundleControl)
    {
        _bundleControl = bundleControl;
        // Changed lists are flushed in BatchedChanged when the host ends a batch, so several
        // changes to one list within a batch run its actions once.
        _bundleControl.AddBatchEnded(BatchedChanged);
    }

    /// <summary>
    /// A HashSet, so a list changed many times in one batch is queued only once.
    /// </summary>
    HashSet<SegmentList> _changedSets = new HashSet<SegmentList>();
    ExpressionHost _bundleControl;

    Dictionary<string, List<SegmentList>> _namedObserving = new Dictionary<string, List<SegmentList>>(StringComparer.InvariantCultureIgnoreCase);

    /// <summary>
    /// Renders only the literal parts and leaves bracketed bindings out of the result. Example:
    /// "Gain [x] dB" gives "Gain  dB".
    /// </summary>
    public string EvaluateText(string input)
    {
        var parts = Parse(input) as SegmentList;

        StringBuilder output = new StringBuilder();
        foreach (var p in parts)
        {
            if (p is LiteralSegment)
            {
                output.Append(p.Render(_bundleControl));
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// Scans the input one character at a time. A '[' ends the pending literal and tries to parse
    /// an expression starting just after it. Null input returns null.
    /// </summary>
    public object Parse(string input)
    {
        if (input == null)
            return null;

        var pointer = new StringPointer(input);
        var parts = new SegmentList(this);
        StringBuilder text = new StringBuilder();
        while (!pointer.EOF)
        {
            // Try a pseudo code tag
            if (pointer.Skip("["))
            {
                // Save output so far
                if (text.Length > 0)
                {
                    parts.Add(new LiteralSegment(text.ToString()));
                    text.Length = 0;
                }

                // Try a pseudo code expression
                var pos = pointer.Position;
                try
                {
                    var pse = new BindingExpression(null);
                    if (pse.ParsePartial(input, ref pos))
                    {
                        pointer.Position = pos;

                        if (pointer[0] != ']')
                            throw new InvalidOperationException("Expected ']'");
                        pointer++;      // Skip ')'

                        // Output as code point
                        parts.Add(new BindingSegment(pse));
                        continue;
                    }
                }
                catch
                {
                    // A parse error or a missing ']' lands here: the '[' becomes literal text and
                    // scanning resumes just after it.
                    text.Append("[");
                    pointer.Position = pos;
                }
            }
            else
            {
                text.Append(pointer[0]);
                pointer++;
            }
        }

        // Add to output
        if (text.Length > 0)
        {
            parts.Add(new LiteralSegment(text.ToString()));
        }

        return parts;
    }

    /// <summary>
    /// Wraps the rendering in BeginEvaluation and EndEvaluation on the host; a null scope falls
    /// back to the host itself. Returns null when processed is not a parsed list.
    /// </summary>
    public string Render(object processed, DynamicBinderBase scope)
    {
        var parts = processed as SegmentList;
        if (parts == null)
            return null;

        _bundleControl.BeginEvaluation();
        StringBuilder sb = new StringBuilder();
        for (int i=0; i<parts.Count; i++)
        {
            sb.Append(parts[i].Render(scope ?? _bundleControl));
        }
        _bundleControl.EndEvaluation();
        return sb.ToString();
    }

    /// <summary>
    /// True when the list has more than one segment or a single binding. Example: "abc" gives
    /// false, "[x]" and "a[x]" give true, and empty text gives false.
    /// </summary>
    public static bool IsBindingExpression(object processed)
    {
        var parts = processed as SegmentList;
        if (parts == null)
            return false;
        if (parts.Count > 1)
            return true;
        if (parts.Count == 0)
            return false;
        return !(parts[0] is LiteralSegment);
    }

    public string Resolve(string input, DynamicBinderBase scope)
    {
        if (input == null)
            return null;
        var processed = Parse(input);
        return Render(processed, scope);
    }

    /// <summary>
    /// Value listeners are registered on the bindings only when the first action is added, not for
    /// later ones.
    /// </summary>
    public void Subscribe(object processed, Action action)
    {
        var parts = processed as SegmentList;
        if (parts == null)
            return;

        if (parts.changeActions == null)
            parts.changeActions = new List<Action>();
        parts.changeActions.Add(action);
        if (parts.changeActions.Count == 1)
        {
            foreach (var p in parts.OfType<BindingSegment>())
            {
                ((IBindingNotifier)p.binding).AddValueListener(parts);
            }
        }
    }

    /// <summary>
    /// A null action removes every action. When no actions remain, the list stops listening to its
    /// bindings, which undoes Subscribe.
    /// </summary>
    public void Unsubscribe(object processed, Action action)
    {
        var parts = processed as SegmentList;
        if (parts == null)
            return;

        if (parts.changeActions != null)
        {
            if (action == null)
            {
                parts.changeActions.Clear();
            }
            else
            {
                parts.changeActions.Remove(action);
            }

            if (parts.changeActions.Count == 0)
            {
                // Remove bindings
                foreach (var p in parts.OfType<BindingSegment>())
                {
                    ((IBindingNotifier)p.binding).RemoveValueListener(parts);
                }
            }
        }
    }

    /// <summary>
    /// Runs the actions of each queued list in order, then empties the queue.
    /// </summary>
    void BatchedChanged()
    {
        // A copy, because an action may change another variable and so queue another list.
        foreach (var set in _changedSets.ToList())
        {
            foreach (var action in set.changeActions)
            {
                action();
            }
        }
        _changedSets.Clear();
    }

    void OnChanged(SegmentList set)
    {
        _changedSets.Add(set);
    }

    /// <summary>
    /// The parsed template, which is also the listener object, so value changes from its bindings
    /// are routed into the owning template's change queue.
    /// </summary>
    class SegmentList : List<TemplateSegment>, IChangeListener
    {
        public List<Action> changeActions;
        BindingTemplate _owner;
        public SegmentList(BindingTemplate owner)
        {
            _owner = owner;
        }

        void IChangeListener.OnValueChanged(IBindingNotifier source)
        {
            _owner.OnChanged(this);
        }
    }

    abstract class TemplateSegment
    {
        public abstract string Render(DynamicBinderBase scope);
    }

    class LiteralSegment : TemplateSegment
    {
        string _text;
        public LiteralSegment(string text)
        {
            _text = text;
        }

        public override string Render(DynamicBinderBase scope)
        {
            return _text;
        }
    }

    class BindingSegment : TemplateSegment
    {
        public BindingExpression binding;
        public BindingSegment(BindingExpression expression)
        {
            binding = expression;
        }

        /// <summary>
        /// A null result renders as empty text, and an evaluation error is rendered inline as
        /// "&lt;!message&gt;" instead of being thrown.
        /// </summary>
        public override string Render(DynamicBinderBase scope)
        {
            try
            {
                var result = binding.Evaluate(scope);
                if (result == null)
                    return string.Empty;
                return result.ToString();
            }
            catch (Exception x)
            {
                return string.Format("<!{0}>", x.Message);
            }
        }
    }
}
