/// <summary>
/// Holds the chain of objects that template expressions resolve names against. An
/// EncodedTextFactory sits at the bottom, the model optionally above it, and the renderer pushes
/// further entries during rendering. Lookups and calls walk from the top down, so newer entries
/// hide older ones, and a depth argument skips that many top entries first. Rendering passes this
/// stack to the engine's context while the output writer is stored for GetWriter, and the writer is
/// cleared when that call returns or throws.
/// </summary>
internal sealed class ContextStack {
    private TemplateFormatter engine;
    private System.IO.TextWriter writer;
    /// <summary>
    /// The end of the list is the top of the stack, so index Count - 1 is searched first.
    /// </summary>
    private System.Collections.Generic.List<object> stack = new System.Collections.Generic.List<object>();
    public ContextStack(TemplateFormatter engine) {
        this.engine = engine;
        Push(new EncodedTextFactory(this));
    }
    public ContextStack(TemplateFormatter engine, object model) {
        this.engine = engine;
        Push(new EncodedTextFactory(this));
        Push(model);
    }
    public TemplateFormatter GetEngine() {
        return engine;
    }
    public void Push(object item) {
        stack.Add(item);
    }
    /// <summary>
    /// Push and Pop must pair: an extra Pop removes the bottom EncodedTextFactory, and Pop on an
    /// empty list throws.
    /// </summary>
    public void Pop() {
        stack.RemoveAt(stack.Count - 1);
    }
    public void ClearEngineState() {
        GetEngine().GetContext().WriteBody(0);
    }
    public string RenderToString() {
        System.IO.StringWriter stringWriter = new System.IO.StringWriter();
        Render(stringWriter);
        return stringWriter.ToString();
    }
    public void Render(System.IO.TextWriter output) {
        try {
            writer = output;
            GetEngine().GetContext().AttachTarget(this);
        } finally {
            writer = null;
        }
    }
    public object Invoke(string name, object[] args, int depth) {
        // Example: with [factory, model, item] and depth 1 the search starts at model. A dynamic
        // object that declines falls through to reflection. An exception thrown inside the called
        // method is unwrapped and rethrown, while any other failure, such as a missing member,
        // moves on to the next lower entry.
        for (int i = stack.Count - 1 - depth; i >= 0; i--) {
            try {
                IDynamicObject dynamicObject = stack[i] as IDynamicObject;
                object result;
                if (dynamicObject != null && dynamicObject.TryInvokeMember(name, args, out result)) {
                    return result;
                }
                return stack[i].GetType().InvokeMember(name, System.Reflection.BindingFlags.InvokeMethod, System.Type.DefaultBinder, stack[i], args);
            } catch (System.Reflection.TargetInvocationException ex) {
                throw ex.InnerException;
            } catch (System.Exception) {
                continue;
            }
        }
        throw new System.Exception(StringTable2.cca(-1951925277));
    }
    public bool TryLookup(string name, out object value, int depth) {
        for (int i = stack.Count - 1 - depth; i >= 0; i--) {
            if (ObjectUtils.TryGetProperty(stack[i], name, out value)) {
                return true;
            }
        }
        value = null;
        return false;
    }
    public object Peek(int depth) {
        // With three entries, depth 2 reaches the bottom entry and depth 3 gives -1, which throws.
        int index = stack.Count - 1 - depth;
        if (index < 0) {
            throw new System.Exception(StringTable2.cca(-1951925333));
        }
        return stack[index];
    }
    internal System.IO.TextWriter GetWriter() {
        return writer;
    }
}
