/*
 * Keeps a reference from a native-backed object to the PluginChain holding it, and keeps that
 * chain's child list in step whenever the reference changes. Dispose detaches first, so the chain
 * drops the object before the base releases it.
 */
using System.Runtime.CompilerServices;

public class AttachableObject : NativeObject
{
    // Internal variables
    private PluginChain container;

    protected AttachableObject()
    {
    }

    protected AttachableObject(nint handle)
        : base(handle)
    {
    }

    public override void Dispose()
    {
        SetContainer(null);
        base.Dispose();
    }

    public PluginChain GetContainer()
    {
        return container;
    }

    public void SetContainer(PluginChain value)
    {
        // Reference comparison: setting the same chain again returns early, so no remove/add pair
        // or OnContainerChanged call happens.
        if ((object)container == value)
            return;

        if (container != null)
            container.RemoveChild(this);

        container = value;

        if (container != null)
            container.AddChild(this);

        OnContainerChanged();
    }

    protected virtual void OnContainerChanged()
    {
    }

    public bool HasActiveContainer()
    {
        return container != null && container.IsAttached();
    }

    internal void Notify(AudioEngine engine)
    {
        OnNotify(engine);
    }

    protected virtual void OnNotify(AudioEngine engine)
    {
    }
}
